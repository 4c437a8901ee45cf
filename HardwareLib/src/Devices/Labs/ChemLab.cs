/*
 * Turns a Chem lab's raw packets and archive records into temperature, pH and conductivity
 * readings, each corrected by a factory pair and a user pair of multiplier and delta. SetupSensors
 * must run first: it copies every pair from the device settings into fields and builds the three
 * sensors that later calls use. UpdateValues applies only factory pairs to live packets, while
 * ParseArchive applies both factory and user pairs to stored records. Conductivity has a set of
 * pairs for each range, and the shared _conductometerMode field picks the range; live packets,
 * SetMode and GetMode all change it or act on it. Calibrate stores a new user pair, then writes it
 * to the device.
 */
using HardwareLib.Devices.Sensors;
using HardwareLib.Dto;
using HardwareLib.Enums;
using HardwareLib.Interfaces;

namespace HardwareLib.Devices.Labs;

internal class ChemLab : ALabDevice
{
	/// <summary>
	/// Temperature has two factory pairs; the raw reading compared with _temperaturePointT picks
	/// pair 1 (below) or pair 2 (at or above).
	/// </summary>
	private float _temperatureFactoryMultiplier1;

	private float _temperatureFactoryDelta1;

	private float _temperatureFactoryMultiplier2;

	private float _temperatureFactoryDelta2;

	private float _temperaturePointT;

	private float _temperatureUserMultiplier;

	private float _temperatureUserDelta;

	private float _pHFactoryMultiplier;

	private float _pHFactoryDelta;

	private float _pHUserMultiplier;

	private float _pHUserDelta;
	/// <summary>
	/// Conductivity pairs 1, 2 and 3 belong to ranges K1, K10 and K100; K0 uses the identity pair 1
	/// and 0.
	/// </summary>
	private float _conductivityFactoryMultiplier1;

	private float _conductivityFactoryDelta1;

	private float _conductivityFactoryMultiplier2;

	private float _conductivityFactoryDelta2;

	private float _conductivityFactoryMultiplier3;

	private float _conductivityFactoryDelta3;

	/// <summary>
	/// User pairs for each range, numbered like the factory ones; SetCalibrationData writes only
	/// the slot of the current range.
	/// </summary>
	private float _conductivityUserMultiplier1;

	private float _conductivityUserDelta1;

	private float _conductivityUserMultiplier2;

	private float _conductivityUserDelta2;

	private float _conductivityUserMultiplier3;

	private float _conductivityUserDelta3;

	/// <summary>
	/// Current conductivity range, overwritten from byte 5 of each live packet and by SetMode; it
	/// decides which pair slot Calibrate and SetCalibrationData touch.
	/// </summary>
	private ConductometerMode _conductometerMode;

	/// <summary>
	/// Kept apart from Sensors so SetConductivityMode can swap its user pair when the range
	/// changes.
	/// </summary>
	private SensorDevice _conductivitySensor;

	public override LabType LabType => LabType.Chem;

	internal ChemLab(CommandTranslator commandTranslator, DeviceInfo deviceInfo)
		: base(commandTranslator, deviceInfo)
	{
	}

	protected override void SetupSensors(FactorySettings rawFactoryValues, UserSettings rawUserValues)
	{
		// Capacity matches the three sensors added below, in the order temperature, pH,
		// conductivity.
		Sensors = new List<ISensorDevice>(3);
		_temperatureFactoryMultiplier1 = rawFactoryValues.k1_Channel2;
		_temperatureFactoryDelta1 = rawFactoryValues.delta1_Channel2;
		_temperatureFactoryMultiplier2 = rawFactoryValues.k2_Channel2;
		_temperatureFactoryDelta2 = rawFactoryValues.delta2_Channel2;
		_temperaturePointT = rawFactoryValues.pointT_Channel2;
		_temperatureUserMultiplier = rawUserValues.k_TempSensor;
		_temperatureUserDelta = rawUserValues.delta_TempSensor;
		Sensors.Add(new SensorDevice(this, SensorType.TempSensor, _temperatureUserMultiplier, _temperatureUserDelta));
		_pHFactoryMultiplier = rawFactoryValues.k_Channel0;
		_pHFactoryDelta = rawFactoryValues.delta_Channel0;
		_pHUserMultiplier = rawUserValues.k_pHSensor;
		_pHUserDelta = rawUserValues.delta_pHSensor;
		Sensors.Add(new SensorDevice(this, SensorType.PhSensor, _pHUserMultiplier, _pHUserDelta));
		_conductivityFactoryMultiplier1 = rawFactoryValues.k1_Channel3;
		_conductivityFactoryDelta1 = rawFactoryValues.delta1_Channel3;
		_conductivityFactoryMultiplier2 = rawFactoryValues.k2_Channel3;
		_conductivityFactoryDelta2 = rawFactoryValues.delta2_Channel3;
		_conductivityFactoryMultiplier3 = rawFactoryValues.k3_Channel3;
		_conductivityFactoryDelta3 = rawFactoryValues.delta3_Channel3;
		_conductivityUserMultiplier1 = rawUserValues.k1_ConductivitySensor;
		_conductivityUserDelta1 = rawUserValues.delta1_ConductivitySensor;
		_conductivityUserMultiplier2 = rawUserValues.k2_ConductivitySensor;
		_conductivityUserDelta2 = rawUserValues.delta2_ConductivitySensor;
		_conductivityUserMultiplier3 = rawUserValues.k3_ConductivitySensor;
		_conductivityUserDelta3 = rawUserValues.delta3_ConductivitySensor;
		// Starts with the identity pair because no range is known yet; SetConductivityMode later
		// installs that range's user pair.
		_conductivitySensor = new SensorDevice(this, SensorType.ElectricalConductivitySensor, 1f, 0f);
		Sensors.Add(_conductivitySensor);
	}

	/// <summary>
	/// The local pair is stored before the device write, so it stays changed whatever
	/// SetUserSetting returns; the current range byte is sent as well, so for conductivity the
	/// range must be set first.
	/// </summary>
	internal override async Task<bool> Calibrate(SensorType sensorType, float multiplier = 1f, float delta = 0f)
	{
		SetCalibrationData(sensorType, multiplier, delta);
		return await _commandTranslator.SetUserSetting(LabType, sensorType, multiplier, delta, 0, (byte)_conductometerMode);
	}

	/// <summary>
	/// Conductivity pairs go to the slot of the current range; under K0 or an unlisted range
	/// nothing is stored, and sensor types other than these three are ignored.
	/// </summary>
	protected override void SetCalibrationData(SensorType sensorType, float multiplier = 1f, float delta = 0f)
	{
		switch (sensorType)
		{
		case SensorType.TempSensor:
			_temperatureUserMultiplier = multiplier;
			_temperatureUserDelta = delta;
			break;
		case SensorType.PhSensor:
			_pHUserMultiplier = multiplier;
			_pHUserDelta = delta;
			break;
		case SensorType.ElectricalConductivitySensor:
			switch (_conductometerMode)
			{
			case ConductometerMode.K1:
				_conductivityUserMultiplier1 = multiplier;
				_conductivityUserDelta1 = delta;
				break;
			case ConductometerMode.K10:
				_conductivityUserMultiplier2 = multiplier;
				_conductivityUserDelta2 = delta;
				break;
			case ConductometerMode.K100:
				_conductivityUserMultiplier3 = multiplier;
				_conductivityUserDelta3 = delta;
				break;
			}
			break;
		}
	}

	/// <summary>
	/// step_TempSensor is 1 only when the multiplier is exactly 1f, else 2, so a multiplier of 1.02
	/// gives 2. Factory pairs are not included.
	/// </summary>
	protected override UserCalibrationData GetUserSettings()
	{
		return new UserCalibrationData
		{
			step_TempSensor = (byte)(_temperatureUserMultiplier == 1f ? 1 : 2),
			k_TempSensor = _temperatureUserMultiplier,
			delta_TempSensor = _temperatureUserDelta,
			k_pHSensor_inPH = _pHUserMultiplier,
			delta_pHSensor_inPH = _pHUserDelta,
			k1_ConductivitySensor = _conductivityUserMultiplier1,
			delta1_ConductivitySensor = _conductivityUserDelta1,
			k2_ConductivitySensor = _conductivityUserMultiplier2,
			delta2_ConductivitySensor = _conductivityUserDelta2,
			k3_ConductivitySensor = _conductivityUserMultiplier3,
			delta3_ConductivitySensor = _conductivityUserDelta3
		};
	}

	/// <summary>
	/// Reapplying the range first keeps the sensor's user pair in step with ranges that
	/// UpdateValues wrote straight into the field without touching the sensor.
	/// </summary>
	public override object GetMode(SensorType sensorType)
	{
		if (sensorType == SensorType.ElectricalConductivitySensor)
		{
			SetConductivityMode(_conductometerMode);
			return _conductometerMode;
		}
		return base.GetMode(sensorType);
	}

	/// <summary>
	/// K0 installs the identity pair; an unlisted mode leaves the sensor pair as it was but is
	/// still stored.
	/// </summary>
	private void SetConductivityMode(ConductometerMode mode)
	{
		switch (mode)
		{
		case ConductometerMode.K0:
			_conductivitySensor.UserMultiplier = 1f;
			_conductivitySensor.UserDelta = 0f;
			break;
		case ConductometerMode.K1:
			_conductivitySensor.UserMultiplier = _conductivityUserMultiplier1;
			_conductivitySensor.UserDelta = _conductivityUserDelta1;
			break;
		case ConductometerMode.K10:
			_conductivitySensor.UserMultiplier = _conductivityUserMultiplier2;
			_conductivitySensor.UserDelta = _conductivityUserDelta2;
			break;
		case ConductometerMode.K100:
			_conductivitySensor.UserMultiplier = _conductivityUserMultiplier3;
			_conductivitySensor.UserDelta = _conductivityUserDelta3;
			break;
		}
		_conductometerMode = mode;
	}

	/// <summary>
	/// Only a conductivity request carrying a ConductometerMode acts; anything else returns with no
	/// effect. Local state changes before the device is told, and SendMode gets M2G in its
	/// accelerometer slot.
	/// </summary>
	public override async Task SetMode(SensorType sensorType, object mode)
	{
		if (sensorType == SensorType.ElectricalConductivitySensor)
		{
			if (mode is ConductometerMode conductometerMode)
			{
				SetConductivityMode(conductometerMode);
				await SendMode(AccelerometerMode.M2G, conductometerMode);
			}
		}
	}

	/// <summary>
	/// Live packet layout read here: 32-bit floats at offsets 16 (pH), 24 (temperature) and 28
	/// (conductivity), and the range in byte 5. User pairs are passed as 1 and 0, so Values hold
	/// factory-corrected readings only.
	/// </summary>
	protected override void UpdateValues(byte[] rawValues)
	{
		float rawTemp = BitConverter.ToSingle(rawValues, 24);
		// Example: with point T at 20 and a raw 15, pair 1 is used; a raw value of 20 or more uses
		// pair 2.
		float factoryMultiplier = rawTemp < _temperaturePointT ? _temperatureFactoryMultiplier1 : _temperatureFactoryMultiplier2;
		float factoryDelta = rawTemp < _temperaturePointT ? _temperatureFactoryDelta1 : _temperatureFactoryDelta2;
		Values[SensorType.TempSensor] = GetConvertedSingle(rawValues, 24, factoryMultiplier, factoryDelta, 1f, 0f);
		// Live pH multiplies the factory multiplier by 1000; ParseArchive uses it without that
		// factor.
		Values[SensorType.PhSensor] = GetConvertedSingle(rawValues, 16, 1000f * _pHFactoryMultiplier, _pHFactoryDelta, 1f, 0f);
		float conductivityFactoryMultiplier = 1f;
		float conductivityFactoryDelta = 0f;
		// The field changes here without updating the sensor's user pair; GetMode resyncs it.
		_conductometerMode = (ConductometerMode)rawValues[5];
		switch (_conductometerMode)
		{
		case ConductometerMode.K1:
			conductivityFactoryMultiplier = _conductivityFactoryMultiplier1;
			conductivityFactoryDelta = _conductivityFactoryDelta1;
			break;
		case ConductometerMode.K10:
			conductivityFactoryMultiplier = _conductivityFactoryMultiplier2;
			conductivityFactoryDelta = _conductivityFactoryDelta2;
			break;
		case ConductometerMode.K100:
			conductivityFactoryMultiplier = _conductivityFactoryMultiplier3;
			conductivityFactoryDelta = _conductivityFactoryDelta3;
			break;
		case ConductometerMode.K0:
			conductivityFactoryMultiplier = 1f;
			conductivityFactoryDelta = 0f;
			break;
		}
		Values[SensorType.ElectricalConductivitySensor] = GetConvertedSingle(rawValues, 28, conductivityFactoryMultiplier, conductivityFactoryDelta, 1f, 0f);
	}

	/// <summary>
	/// Records are 64 bytes and a trailing partial record is dropped, so 130 bytes give 2 records.
	/// Each record holds the live packet's fields 4 bytes earlier: pH at 12, temperature at 20,
	/// conductivity at 24 and range at byte 1.
	/// </summary>
	protected override IList<ArchiveData> ParseArchive(byte[] archive)
	{
		int itemsCount = archive.Length / 64;
		double[] temperature = new double[itemsCount];
		double[] ph = new double[itemsCount];
		double[] conductivity = new double[itemsCount];
		float factoryMultiplier = 1f;
		float factoryDelta = 0f;
		float userMultiplier = 1f;
		float userDelta = 0f;
		// The range is read once, from byte 1 of the first record, and applied to every record.
		// An archive with no whole record has no range and gives empty series. K0 or an unlisted
		// mode keeps identity pairs.
		ConductometerMode conductometerMode = (ConductometerMode)(itemsCount > 0 ? archive[1] : 0);
		switch (conductometerMode)
		{
		case ConductometerMode.K1:
			factoryMultiplier = _conductivityFactoryMultiplier1;
			factoryDelta = _conductivityFactoryDelta1;
			userMultiplier = _conductivityUserMultiplier1;
			userDelta = _conductivityUserDelta1;
			break;
		case ConductometerMode.K10:
			factoryMultiplier = _conductivityFactoryMultiplier2;
			factoryDelta = _conductivityFactoryDelta2;
			userMultiplier = _conductivityUserMultiplier2;
			userDelta = _conductivityUserDelta2;
			break;
		case ConductometerMode.K100:
			factoryMultiplier = _conductivityFactoryMultiplier3;
			factoryDelta = _conductivityFactoryDelta3;
			userMultiplier = _conductivityUserMultiplier3;
			userDelta = _conductivityUserDelta3;
			break;
		}
		for (int i = 0; i < itemsCount; i++)
		{
			// The temperature pair is chosen for each record, so one archive can mix both pairs.
			float rawTemp = BitConverter.ToSingle(archive, 20 + 64 * i);
			float temperatureFactoryMultiplier = rawTemp < _temperaturePointT ? _temperatureFactoryMultiplier1 : _temperatureFactoryMultiplier2;
			float temperatureFactoryDelta = rawTemp < _temperaturePointT ? _temperatureFactoryDelta1 : _temperatureFactoryDelta2;
			temperature[i] = GetConvertedSingle(archive, 20 + 64 * i, temperatureFactoryMultiplier, temperatureFactoryDelta, _temperatureUserMultiplier, _temperatureUserDelta);
			ph[i] = GetConvertedSingle(archive, 12 + 64 * i, _pHFactoryMultiplier, _pHFactoryDelta, _pHUserMultiplier, _pHUserDelta);
			conductivity[i] = GetConvertedSingle(archive, 24 + 64 * i, factoryMultiplier, factoryDelta, userMultiplier, userDelta);
		}
		// Series order is temperature, pH, conductivity, each with one value per record.
		return new List<ArchiveData>
		{
			new ArchiveData(SensorType.TempSensor, temperature),
			new ArchiveData(SensorType.PhSensor, ph),
			new ArchiveData(SensorType.ElectricalConductivitySensor, conductivity)
		};
	}
}
