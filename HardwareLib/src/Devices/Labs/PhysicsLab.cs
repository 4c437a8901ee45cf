/*
 * Turns a Physics lab's raw packets and archive records into readings for temperature, absolute
 * pressure, teslameter, voltmeter, ammeter and three accelerometer axes. SetupSensors must run
 * first: it copies factory and user pairs from the device settings into fields and builds the
 * eight sensors. UpdateValues corrects live packets with factory pairs only, while ParseArchive
 * applies both factory and user pairs to stored records. Pressure carries deltas only, and the
 * accelerometer axes are scaled by a multiplier taken from the range in _accelerometerMode, which
 * only live packets set.
 */
using HardwareLib.Devices.Sensors;
using HardwareLib.Dto;
using HardwareLib.Enums;
using HardwareLib.Interfaces;

namespace HardwareLib.Devices.Labs;

internal class PhysicsLab : ALabDevice
{
	/// <summary>
	/// Two temperature factory pairs; a raw reading below _temperaturePointT uses pair 1, otherwise
	/// pair 2.
	/// </summary>
	private float _temperatureFactoryMultiplier1;

	private float _temperatureFactoryDelta1;

	private float _temperatureFactoryMultiplier2;

	private float _temperatureFactoryDelta2;

	private float _temperaturePointT;

	private float _temperatureUserMultiplier;

	private float _temperatureUserDelta;

	/// <summary>
	/// Pressure has no multiplier fields: both its factory and its user corrections are deltas
	/// only.
	/// </summary>
	private float _pressureFactoryDelta;

	private float _pressureUserDelta;

	/// <summary>
	/// Teslameter uses the first factory pair of channel 3, voltmeter channel 0 and ammeter channel
	/// 1.
	/// </summary>
	private float _teslameterFactoryMultiplier;

	private float _teslameterFactoryDelta;

	private float _teslameterUserMultiplier;

	private float _teslameterUserDelta;

	private float _voltmeterFactoryMultiplier;

	private float _voltmeterFactoryDelta;

	private float _voltmeterUserMultiplier;

	private float _voltmeterUserDelta;

	private float _ammeterFactoryDelta;
	private float _ammeterFactoryMultiplier;

	private float _ammeterUserDelta;
	private float _ammeterUserMultiplier;

	/// <summary>
	/// Range last reported by a live packet at byte 38; SetMode does not write it, so GetMode
	/// returns the old range until the next packet arrives.
	/// </summary>
	private AccelerometerMode _accelerometerMode;

	public override LabType LabType => LabType.Phys;

	internal PhysicsLab(CommandTranslator commandTranslator, DeviceInfo deviceInfo)
		: base(commandTranslator, deviceInfo)
	{
	}

	protected override void SetupSensors(FactorySettings rawFactoryValues, UserSettings rawUserValues)
	{
		// Capacity matches the eight sensors added below.
		Sensors = new List<ISensorDevice>(8);
		_temperatureFactoryMultiplier1 = rawFactoryValues.k1_Channel2;
		_temperatureFactoryDelta1 = rawFactoryValues.delta1_Channel2;
		_temperatureFactoryMultiplier2 = rawFactoryValues.k2_Channel2;
		_temperatureFactoryDelta2 = rawFactoryValues.delta2_Channel2;
		_temperaturePointT = rawFactoryValues.pointT_Channel2;
		_temperatureUserMultiplier = rawUserValues.k_TempSensor;
		_temperatureUserDelta = rawUserValues.delta_TempSensor;
		Sensors.Add(new SensorDevice(this, SensorType.TempSensor, _temperatureUserMultiplier, _temperatureUserDelta));
		_pressureFactoryDelta = rawFactoryValues.delta_AbsolutePressureSensor;
		_pressureUserDelta = rawUserValues.delta_AbsolutePressureSensor;
		// The pressure sensor's multiplier is fixed at 1; only its delta is user calibrated.
		Sensors.Add(new SensorDevice(this, SensorType.AbsolutePressureSensor, 1f, _pressureUserDelta));
		_teslameterFactoryMultiplier = rawFactoryValues.k1_Channel3;
		_teslameterFactoryDelta = rawFactoryValues.delta1_Channel3;
		_teslameterUserMultiplier = rawUserValues.k_TeslametrSensor;
		_teslameterUserDelta = rawUserValues.delta_TeslametrSensor;
		Sensors.Add(new SensorDevice(this, SensorType.TeslameterSensor, _teslameterUserMultiplier, _teslameterUserDelta));
		_voltmeterFactoryMultiplier = rawFactoryValues.k_Channel0;
		_voltmeterFactoryDelta = rawFactoryValues.delta_Channel0;
		_voltmeterUserMultiplier = rawUserValues.k_VoltmeterSensor;
		_voltmeterUserDelta = rawUserValues.delta_VoltmeterSensor;
		Sensors.Add(new SensorDevice(this, SensorType.VoltmeterSensor, _voltmeterUserMultiplier, _voltmeterUserDelta));
		_ammeterFactoryDelta = rawFactoryValues.delta_Channel1;
		_ammeterFactoryMultiplier = rawFactoryValues.k_Channel1;
		_ammeterUserDelta = rawUserValues.delta_AmpermetrSensor;
		_ammeterUserMultiplier = rawUserValues.k_AmpermetrSensor;
		Sensors.Add(new SensorDevice(this, SensorType.AmpermetrSensor, _ammeterUserMultiplier, _ammeterUserDelta));
		// Accelerometer axes take the identity pair and have no calibration fields.
		Sensors.Add(new SensorDevice(this, SensorType.AccelerometerXSensor, 1f, 0f));
		Sensors.Add(new SensorDevice(this, SensorType.AccelerometerYSensor, 1f, 0f));
		Sensors.Add(new SensorDevice(this, SensorType.AccelerometerZSensor, 1f, 0f));
	}

	/// <summary>
	/// Each step is 1 only when its multiplier is exactly 1f, else 2; temperature gets no step here
	/// and pressure only a delta.
	/// </summary>
	protected override UserCalibrationData GetUserSettings()
	{
		return new UserCalibrationData
		{
			k_TempSensor = _temperatureUserMultiplier,
			delta_TempSensor = _temperatureUserDelta,
			step_TeslametrSensor = (byte)(_teslameterUserMultiplier == 1f ? 1 : 2),
			k_TeslametrSensor = _teslameterUserMultiplier,
			delta_TeslametrSensor = _teslameterUserDelta,
			step_VoltmeterSensor = (byte)(_voltmeterUserMultiplier == 1f ? 1 : 2),
			k_VoltmeterSensor = _voltmeterUserMultiplier,
			delta_VoltmeterSensor = _voltmeterUserDelta,
			step_AmpermetrSensor = (byte)(_ammeterUserMultiplier == 1f ? 1 : 2),
			k_AmpermetrSensor = _ammeterUserMultiplier,
			delta_AmpermetrSensor = _ammeterUserDelta,
			delta_AbsolutePressureSensor = _pressureUserDelta
		};
	}

	/// <summary>
	/// Live packet layout: floats at 16 (voltmeter), 20 (ammeter), 24 (temperature), 28
	/// (teslameter) and 48 (pressure); 16-bit axes at 32, 34 and 36; range byte at 38. User pairs
	/// are 1 and 0, so Values hold factory-corrected readings.
	/// </summary>
	protected override void UpdateValues(byte[] rawValues)
	{
		float rawTemp = BitConverter.ToSingle(rawValues, 24);
		float factoryMultiplier = rawTemp < _temperaturePointT ? _temperatureFactoryMultiplier1 : _temperatureFactoryMultiplier2;
		float factoryDelta = rawTemp < _temperaturePointT ? _temperatureFactoryDelta1 : _temperatureFactoryDelta2;
		Values[SensorType.TempSensor] = GetConvertedSingle(rawValues, 24, factoryMultiplier, factoryDelta, 1f, 0f);
		// Pressure is scaled by 0.1 after its factory delta, so a converted 1013 becomes 101.3.
		Values[SensorType.AbsolutePressureSensor] = GetConvertedSingle(rawValues, 48, 1f, _pressureFactoryDelta, 1f, 0f) * 0.1f;
		Values[SensorType.TeslameterSensor] = GetConvertedSingle(rawValues, 28, _teslameterFactoryMultiplier, _teslameterFactoryDelta, 1f, 0f);
		Values[SensorType.VoltmeterSensor] = GetConvertedSingle(rawValues, 16, _voltmeterFactoryMultiplier, _voltmeterFactoryDelta, 1f, 0f);
		Values[SensorType.AmpermetrSensor] = GetConvertedSingle(rawValues, 20, _ammeterFactoryMultiplier, _ammeterFactoryDelta, 1f, 0f);
		// The range is read before the axes so the multiplier matches this packet.
		_accelerometerMode = (AccelerometerMode)rawValues[38];
		float accelerometerMultiplier = GetAccelerometerMultiplier(_accelerometerMode);
		// With M2G, a raw 15625 gives 15625 × 6.4e-5 = 1.0; M4G would give 2.0.
		Values[SensorType.AccelerometerXSensor] = BitConverter.ToInt16(rawValues, 32) * accelerometerMultiplier;
		Values[SensorType.AccelerometerYSensor] = BitConverter.ToInt16(rawValues, 34) * accelerometerMultiplier;
		Values[SensorType.AccelerometerZSensor] = BitConverter.ToInt16(rawValues, 36) * accelerometerMultiplier;
	}

	/// <summary>
	/// Records are 64 bytes and any trailing partial record is dropped. Fields sit 4 bytes before
	/// their live offsets: voltmeter 12, ammeter 16, temperature 20, teslameter 24, axes 28, 30 and
	/// 32, range 34, pressure 44.
	/// </summary>
	protected override IList<ArchiveData> ParseArchive(byte[] archive)
	{
		const int itemByteLength = 64;
		int itemsCount = archive.Length / itemByteLength;
		double[] temperature = new double[itemsCount];
		double[] pressure = new double[itemsCount];
		double[] teslameter = new double[itemsCount];
		double[] voltmeter = new double[itemsCount];
		double[] ammeter = new double[itemsCount];
		double[] accelerationX = new double[itemsCount];
		double[] accelerationY = new double[itemsCount];
		double[] accelerationZ = new double[itemsCount];
		// The mode is read once, from byte 34 of the first record, and applied to all records. An
		// archive with no whole record has no mode and gives empty series.
		float accelerometerMultiplier = GetAccelerometerMultiplier((AccelerometerMode)(itemsCount > 0 ? archive[34] : 0));
		for (int i = 0; i < itemsCount; i++)
		{
			float rawTemp = BitConverter.ToSingle(archive, 20 + itemByteLength * i);
			// The temperature pair is picked for each record from that record's own raw value.
			float factoryMultiplier = rawTemp < _temperaturePointT ? _temperatureFactoryMultiplier1 : _temperatureFactoryMultiplier2;
			float factoryDelta = rawTemp < _temperaturePointT ? _temperatureFactoryDelta1 : _temperatureFactoryDelta2;
			temperature[i] = GetConvertedSingle(archive, 20 + itemByteLength * i, factoryMultiplier, factoryDelta, _temperatureUserMultiplier, _temperatureUserDelta);
			// The user delta is added after the 0.1 scaling, so it is in scaled units; live values
			// do not include it.
			pressure[i] = GetConvertedSingle(archive, 44 + itemByteLength * i, 1f, _pressureFactoryDelta, 1f, 0f) * 0.1f + _pressureUserDelta;
			teslameter[i] = GetConvertedSingle(archive, 24 + itemByteLength * i, _teslameterFactoryMultiplier, _teslameterFactoryDelta, _teslameterUserMultiplier, _teslameterUserDelta);
			voltmeter[i] = GetConvertedSingle(archive, 12 + itemByteLength * i, _voltmeterFactoryMultiplier, _voltmeterFactoryDelta, _voltmeterUserMultiplier, _voltmeterUserDelta);
			ammeter[i] = GetConvertedSingle(archive, 16 + itemByteLength * i, _ammeterFactoryMultiplier, _ammeterFactoryDelta, _ammeterUserMultiplier, _ammeterUserDelta);
			// Axes use identity pairs and only the range multiplier taken from the first record.
			accelerationX[i] = GetConvertedShort(archive, 28 + itemByteLength * i, 1f, 0f, 1f, 0f, 2) * accelerometerMultiplier;
			accelerationY[i] = GetConvertedShort(archive, 30 + itemByteLength * i, 1f, 0f, 1f, 0f, 2) * accelerometerMultiplier;
			accelerationZ[i] = GetConvertedShort(archive, 32 + itemByteLength * i, 1f, 0f, 1f, 0f, 2) * accelerometerMultiplier;
		}
		// Series order matches the sensor order in SetupSensors.
		return new List<ArchiveData>
		{
			new ArchiveData(SensorType.TempSensor, temperature),
			new ArchiveData(SensorType.AbsolutePressureSensor, pressure),
			new ArchiveData(SensorType.TeslameterSensor, teslameter),
			new ArchiveData(SensorType.VoltmeterSensor, voltmeter),
			new ArchiveData(SensorType.AmpermetrSensor, ammeter),
			new ArchiveData(SensorType.AccelerometerXSensor, accelerationX),
			new ArchiveData(SensorType.AccelerometerYSensor, accelerationY),
			new ArchiveData(SensorType.AccelerometerZSensor, accelerationZ)
		};
	}

	/// <summary>
	/// Each range doubles the previous multiplier; an unlisted value falls back to the M2G
	/// multiplier.
	/// </summary>
	private float GetAccelerometerMultiplier(AccelerometerMode accelerometerMode)
	{
		switch (accelerometerMode)
		{
		case AccelerometerMode.M2G:
			return 6.400001E-05f;
		case AccelerometerMode.M4G:
			return 0.00012800001f;
		case AccelerometerMode.M8G:
			return 0.00025600003f;
		case AccelerometerMode.M16G:
			return 0.00051200006f;
		default:
			return 6.400001E-05f;
		}
	}

	/// <summary>
	/// Only accelerometer requests carrying an AccelerometerMode act; K0 fills the conductometer
	/// slot. The mode field is left for the next packet to update.
	/// </summary>
	public override async Task SetMode(SensorType sensorType, object mode)
	{
		if (sensorType == SensorType.AccelerometerXSensor || sensorType == SensorType.AccelerometerYSensor || sensorType == SensorType.AccelerometerZSensor)
		{
			if (mode is AccelerometerMode accelerometerMode)
			{
				await SendMode(accelerometerMode, ConductometerMode.K0);
			}
		}
	}

	/// <summary>
	/// All three axes share one range.
	/// </summary>
	public override object GetMode(SensorType sensorType)
	{
		if (sensorType == SensorType.AccelerometerXSensor || sensorType == SensorType.AccelerometerYSensor || sensorType == SensorType.AccelerometerZSensor)
		{
			return _accelerometerMode;
		}
		return base.GetMode(sensorType);
	}

	/// <summary>
	/// Pressure keeps only the delta and ignores the multiplier; accelerometer axes and unlisted
	/// types are ignored.
	/// </summary>
	protected override void SetCalibrationData(SensorType sensorType, float multiplier = 1f, float delta = 0f)
	{
		switch (sensorType)
		{
		case SensorType.TempSensor:
			_temperatureUserMultiplier = multiplier;
			_temperatureUserDelta = delta;
			break;
		case SensorType.AbsolutePressureSensor:
			_pressureUserDelta = delta;
			break;
		case SensorType.TeslameterSensor:
			_teslameterUserMultiplier = multiplier;
			_teslameterUserDelta = delta;
			break;
		case SensorType.VoltmeterSensor:
			_voltmeterUserMultiplier = multiplier;
			_voltmeterUserDelta = delta;
			break;
		case SensorType.AmpermetrSensor:
			_ammeterUserMultiplier = multiplier;
			_ammeterUserDelta = delta;
			break;
		}
	}
}
