/*
 * Tests the protocol rules the library relies on, using a FakeUnit that records each request frame
 * it receives and answers from settable byte buffers. Several kinds of check are covered: static
 * frame builders and CRC checks, the chunked reads done by CommandTranslator over USB and
 * Bluetooth, the disconnect path, and response parsers fed hand-built frames. The last tests build
 * a lab through LabFactory and compare calibrated live values with the same readings replayed from
 * the archive. Each test makes its own FakeUnit, so no state is shared between tests.
 */
using HardwareLib;
using HardwareLib.Devices;
using HardwareLib.Devices.Sensors;
using HardwareLib.Dto;
using HardwareLib.Enums;
using HardwareLib.Exceptions;
using HardwareLib.Interfaces;
using Xunit;

namespace Tests;

/// <summary>
/// The rules the library's calls rest on, against a FakeUnit: frames and CRC, chunked reads, the unplug path,
/// and each lab's live and archive conversions.
/// </summary>
public class ProtocolTests
{
    /// <summary>
    /// Two connection profiles. The USB one gets the chunked record reads and the
    /// disconnect-after-silence behaviour, and the Bluetooth one the byte-chunked archive reads.
    /// </summary>
    private static readonly DeviceInfo Usb = new() { Id = "usb", Name = "BIO", ConnectionType = ConnectionType.Usb };
    private static readonly DeviceInfo Ble = new() { Id = "ble", Name = "BIO-0001", ConnectionType = ConnectionType.Bluetooth };

    /// <summary>
    /// Builds a zeroed 64-byte archive record and lets the caller fill fields at fixed offsets.
    /// Live frames reuse the same layout by taking its first 48 bytes.
    /// </summary>
    private static byte[] Record(Action<byte[]> fill)
    {
        var record = new byte[64];
        fill(record);
        return record;
    }

    /// <summary>
    /// Writes a value at the given offset using the platform's byte order, so parsers reading with
    /// BitConverter get it back unchanged.
    /// </summary>
    private static void Put(byte[] record, int offset, float value) => BitConverter.GetBytes(value).CopyTo(record, offset);

    private static void Put(byte[] record, int offset, short value) => BitConverter.GetBytes(value).CopyTo(record, offset);

    [Fact]
    public void FramesCarryTheirLengthAndACrcThatCheckAnswerAccepts()
    {
        // "123456789" is the standard CRC-16/MODBUS check input; its check value 0x4B37 comes back
        // low byte first.
        Assert.Equal(new byte[] { 0x37, 0x4B }, Commands.CalculateCrc16Modbus("123456789"u8.ToArray()));

        var info = Commands.Proto_msgType_getInfo();
        // A frame opens with 0xAA, then a two-byte length (6 here, the whole getInfo frame), then
        // the message type.
        Assert.Equal(new byte[] { 0xAA, 6, 0, 0x01 }, info[..4]);
        Assert.True(Commands.CheckAnswer(info));
        Assert.True(Commands.CheckAnswer(BleCommands.Get_HW_Config_Part(32, 14)));
        // Only the low 16 bits of the offset go out.
        Assert.Equal(new byte[] { 0x70, 0x11 }, BleCommands.Get_HW_Config_Part(70000, 14)[4..6]);

        // Each corrupted copy breaks a different rule: a payload bit, the start byte, and the
        // length, since cutting the last byte leaves fewer bytes than the header claims.
        var flipped = (byte[])info.Clone();
        flipped[3] ^= 1;
        var badStart = (byte[])info.Clone();
        badStart[0] = 0xAB;
        Assert.False(Commands.CheckAnswer(flipped));
        Assert.False(Commands.CheckAnswer(badStart));
        Assert.False(Commands.CheckAnswer(info[..^1]));
    }

    [Fact]
    public void UserDataWritesGoToTheSensorsSlot()
    {
        // Chem conductivity: one k and delta pair per range from 24, none for K0.
        var k10 = Assert.Single(Commands.SetUserDataPartial(LabType.Chem, SensorType.ElectricalConductivitySensor, 2, 3, 2, 2));
        // Bytes 4 and 5 carry the user-area offset and byte count: offset 32 and 8 bytes, one
        // float k and one float delta for this range. Range 0 (K0) produces no frame at all.
        Assert.Equal(new byte[] { 32, 8 }, k10[4..6]);
        Assert.Empty(Commands.SetUserDataPartial(LabType.Chem, SensorType.ElectricalConductivitySensor, 2, 3, 2, 0));
        // A slot sensor sends k, delta and step; an offset-only sensor its delta alone.
        var voltmeter = Assert.Single(Commands.SetUserDataPartial(LabType.Phys, SensorType.VoltmeterSensor, 2, 3, 2, 0));
        // Nine bytes means two floats plus a one-byte step. The step, 2, sits right after the
        // floats at frame byte 14.
        Assert.Equal(new byte[] { 24, 9 }, voltmeter[4..6]);
        Assert.Equal(2, voltmeter[14]);
        var light = Assert.Single(Commands.SetUserDataPartial(LabType.Bio, SensorType.LightSensor, 1, 3, 1, 0));
        // The offset-only light sensor sends just its 4-byte delta, placed at offset 32 and
        // written at frame byte 6.
        Assert.Equal(3f, BitConverter.ToSingle(light, 6));
        Assert.Equal(new byte[] { 32, 4 }, light[4..6]);
    }

    [Fact]
    public async Task SettingsAreReadInChunksOfTenBytes()
    {
        var unit = new FakeUnit();
        unit.UserFloat(40, 1.25f);
        unit.Factory(18, -0.75f);
        var translator = new CommandTranslator(unit, Usb);

        // Reading the 112-byte user block takes eleven requests at offsets 0, 10, …, 100. The last
        // request asks for the remaining 12 bytes, not 10.
        var user = await translator.GetUserSettings(LabType.Chem);
        Assert.Equal(1.25f, user!.k3_ConductivitySensor);
        Assert.Equal(Enumerable.Range(0, 11).Select(i => i * 10), unit.Requests.Select(r => (int)r[4]));
        Assert.Equal(12, unit.Requests[^1][5]);

        unit.Requests.Clear();
        var factory = await translator.GetFactorySettings();
        Assert.Equal(-0.75f, factory!.delta3_Channel3);
        // Factory settings start at offset 32 and take eight requests of up to ten bytes each.
        Assert.Equal(Enumerable.Range(0, 8).Select(i => 32 + i * 10), unit.Requests.Select(r => (int)r[4]));
    }

    [Fact]
    public async Task ArchiveIsReadEightRecordsAtATimeOverUsbAndInElevenByteChunksOverBluetooth()
    {
        var unit = new FakeUnit();
        for (var i = 0; i < 20; i++)
        {
            unit.Records.Add(Enumerable.Range(0, 64).Select(b => (byte)(i + b)).ToArray());
        }

        // Over USB, byte 4 of each request is the first record index and byte 5 the record count.
        // Twenty records come back as 8, 8 and then the remaining 4.
        var usb = await new CommandTranslator(unit, Usb).GetArchive(20, null);
        Assert.Equal(unit.Records.SelectMany(r => r), usb);
        Assert.Equal(new[] { (0, 8), (8, 8), (16, 4) }, unit.Requests.Select(r => ((int)r[4], (int)r[5])));

        unit.Requests.Clear();
        var ble = await new CommandTranslator(unit, Ble, true).GetArchive(2, null);
        Assert.Equal(unit.Records.Take(2).SelectMany(r => r), ble);
        // Over Bluetooth, byte 6 is a byte count. A 64-byte record needs five 11-byte chunks and a
        // final 9-byte one.
        Assert.Equal(new[] { 11, 11, 11, 11, 11, 9 }, unit.Requests.Take(6).Select(r => (int)r[6]));

        unit.Requests.Clear();
        // An already-cancelled token makes both paths return null before any request is sent.
        Assert.Null(await new CommandTranslator(unit, Usb).GetArchive(20, new CancellationToken(true)));
        Assert.Null(await new CommandTranslator(unit, Ble, true).GetArchive(2, new CancellationToken(true)));
        Assert.Empty(unit.Requests);
    }

    [Fact]
    public async Task ASilentUsbUnitIsDisconnectedOnceAfterFourAttemptsAndASilentBluetoothOneIsNot()
    {
        var unit = new FakeUnit { Silent = true };
        var usb = new CommandTranslator(unit, Usb);
        var events = new List<Exception>();
        usb.OnDisconnected += events.Add;

        // The silent unit gets four attempts and then one DisconnectedException is raised. After
        // that, calls return null at once, so the request count stays at 4 and no second event
        // fires.
        Assert.Null(await usb.GetSensorsValues());
        Assert.Equal(4, unit.Requests.Count);
        Assert.IsType<DisconnectedException>(Assert.Single(events));
        Assert.True(usb.IsDisconnected);
        Assert.Null(await usb.GetArchiveInfo());
        Assert.Equal(4, unit.Requests.Count);
        Assert.Single(events);

        // This translator shares the same FakeUnit and event list. Created with the Bluetooth
        // profile and the extra flag, it only returns null, raises no event and is not marked
        // disconnected.
        var ble = new CommandTranslator(unit, Ble, true);
        ble.OnDisconnected += events.Add;
        Assert.Null(await ble.GetSensorsValues());
        Assert.False(ble.IsDisconnected);
        Assert.Single(events);
    }

    [Fact]
    public async Task ARefusedWriteReportsFalse()
    {
        // Any reply type other than the expected acknowledgement makes the write report false.
        // Clearing it restores the normal reply, and the float lands at user offset 24.
        var unit = new FakeUnit { ReplyType = 0xFF };
        Assert.False(await new CommandTranslator(unit, Usb).SetUserSetting(LabType.Phys, SensorType.VoltmeterSensor, 2, 1));
        unit.ReplyType = null;
        Assert.True(await new CommandTranslator(unit, Usb).SetUserSetting(LabType.Phys, SensorType.VoltmeterSensor, 2, 1));
        Assert.Equal(2f, BitConverter.ToSingle(unit.User, 24));
    }

    [Fact]
    public async Task ParsersAndLabInfoReadTheirFields()
    {
        var info = await new CommandTranslator(new FakeUnit(), Usb).GetLabInfo();
        Assert.Equal(LabType.Bio, info!.LabType);
        Assert.Equal("1.2", info.FirmwareVersion);
        Assert.Equal(1u, info.SerialNumber);

        // The payload fields are a logging-interval value, a status, a record count and a date
        // made of a year offset, month, day, hour, minute and second. The expected interval is the
        // second entry of LoggingInterval.Intervals.
        var reply = FakeUnit.Frame(0x20, new byte[] { 0x88, 0x13, 0, 0, 0, 3, 0, 24, 5, 17, 10, 30, 0 });
        var done = ResponseParser.ParseArchiveSettings(reply);
        Assert.Same(LoggingInterval.Intervals[1], done.LoggingInterval);
        Assert.Equal(1, done.RecordsCount);
        Assert.Equal(new DateTime(2024, 5, 17, 10, 30, 0), done.StartRecordDate);
        // Once the status byte says Empty, the parsed start date is the current time and not the
        // date in the frame.
        reply[9] = (byte)ArchiveStatus.Empty;
        Assert.True(DateTime.Now - ResponseParser.ParseArchiveSettings(reply).StartRecordDate < TimeSpan.FromMinutes(1));

        var record = Record(r =>
        {
            // Status bits 0 and 2 are set, so accelerometer and humidity read as present and light
            // and pressure as absent.
            r[0] = 0x05;
            Put(r, 8, (short)2350);
            BitConverter.GetBytes((ushort)4520).CopyTo(r, 40);
            Put(r, 44, 1013f);
        });
        var live = ResponseParser.ParseRawValues(FakeUnit.Frame(0x11, record[..48]));
        Assert.True(live.AccelerometerOk && live.HumidityOk && !live.LightOk && !live.PressureOk);
        // The temperature field is in hundredths (2350 becomes 23.5) and the humidity field in
        // tenths (4520 becomes 45.2).
        Assert.Equal(23.5f, live.TempADC, 3);
        Assert.Equal(45.2f, live.Humidity, 3);
        // The archive parser skips a 6-byte header and reads record index 1, so the zeroed record
        // at index 0 must not leak into the results.
        var archive = ResponseParser.ParseArchiveData(new byte[6].Concat(new byte[64]).Concat(record).ToArray(), 1);
        Assert.Equal(1013f, archive.Pressure);
        Assert.Equal(45.2f, archive.Humidity, 3);
    }

    private static async Task<ALabDevice> Lab(FakeUnit unit, LabType labType)
    {
        unit.LabType = (byte)labType;
        // Byte 4 of the archive info holds the record count, so the lab sees exactly as many
        // records as the test added.
        unit.ArchiveInfo[4] = (byte)unit.Records.Count;
        return (ALabDevice)await LabFactory.Create(labType, new CommandTranslator(unit, Usb), Usb);
    }

    /// <summary>
    /// The cast selects the ILabDevice view of AvailableSensors, giving each sensor's calibrated
    /// live value keyed by type.
    /// </summary>
    private static Dictionary<SensorType, double> Live(ILabDevice lab) =>
        ((ILabDevice)lab).AvailableSensors.ToDictionary(s => s.SensorType, s => s.CalibratedValue);

    /// <summary>
    /// Keeps only the first value of each archived series, because these tests store a single
    /// record.
    /// </summary>
    private static async Task<Dictionary<SensorType, double>> Archived(ILabDevice lab) =>
        (await lab.ReadArchiveData())!.ToDictionary(a => a.SensorType, a => a.Values[0]);

    [Fact]
    public async Task BioLiveAndArchiveValuesUseEachSensorsOwnCoefficients()
    {
        var unit = new FakeUnit();
        unit.Factory(0, 0.002f);
        unit.Factory(1, 1f);
        unit.Factory(4, 1f);
        unit.Factory(6, 1f);
        unit.Factory(8, 100f);
        unit.Factory(11, 2f);
        unit.Factory(12, 0.5f);
        unit.Factory(13, -0.3f);
        // These factory and user floats are the per-sensor coefficients. Each sensor reads only
        // its own slots, so a shared slot would make live and archive disagree.
        unit.UserFloat(0, 1f);
        unit.UserFloat(12, 1f);
        unit.UserFloat(24, 0.5f);
        unit.UserFloat(28, 1f);
        unit.UserFloat(32, 3f);
        Action<byte[]> readings = r =>
        {
            Put(r, 8, (short)2250);
            Put(r, 20, 25.5f);
            Put(r, 36, 400f);
            BitConverter.GetBytes((ushort)4520).CopyTo(r, 40);
        };
        // The unit sends channel 0 in volts live and in millivolts in the archive.
        unit.Live = Record(r => { readings(r); Put(r, 12, 3f); })[..48];
        unit.Records.Add(Record(r => { readings(r); Put(r, 12, 3000f); }));
        using var lab = await Lab(unit, LabType.Bio);

        var live = Live(lab);
        Assert.Equal(25.5, live[SensorType.TempSensor], 2);
        Assert.Equal(7.0, live[SensorType.PhSensor], 2);
        // Humidity and outside temperature keep their tenths.
        Assert.Equal(46.7, live[SensorType.HumiditySensor], 2);
        Assert.Equal(405, live[SensorType.LightSensor], 2);
        Assert.Equal(22.7, live[SensorType.TempOutsideSensor], 2);
        var archived = await Archived(lab);
        // Each live value must match its archive value to two places, which proves both paths
        // apply the same coefficients despite channel 0's unit change.
        foreach (var (type, value) in live)
        {
            Assert.Equal(value, archived[type], 2);
        }
    }

    [Theory]
    [InlineData(LabType.Phys)]
    [InlineData(LabType.Chem)]
    public async Task AnArchiveWithNoRecordsReadsAsEmptySeries(LabType labType)
    {
        using var lab = await Lab(new FakeUnit(), labType);
        // The count a lab keeps when its unit gave no archive info: nothing was logged.
        lab.ArchiveSettings!.RecordsCount = 0;
        Assert.All((await lab.ReadArchiveData())!, series => Assert.Empty(series.Values));
    }

    [Fact]
    public async Task ChemKeepsOneCalibrationPairPerConductometerRange()
    {
        var unit = new FakeUnit();
        unit.Factory(0, 0.001f);
        unit.Factory(4, 1f);
        unit.Factory(6, 1f);
        unit.Factory(8, 100f);
        unit.Factory(9, 1f);
        unit.Factory(15, 10f);
        unit.Factory(16, 1f);
        unit.Factory(17, 100f);
        foreach (var offset in new[] { 0, 12, 24, 40 })
        {
            unit.UserFloat(offset, 1f);
        }
        // K10's calibration pair sits at user offsets 32 and 36; the k of 2 there is the only
        // non-unit coefficient.
        unit.UserFloat(32, 2f);
        // The range byte (K10) stands at offset 1; offset 7 holds K0's value.
        Action<byte[]> readings = r =>
        {
            r[1] = (byte)ConductometerMode.K10;
            Put(r, 24, 50f);
        };
        unit.Live = Record(readings)[..48];
        unit.Records.Add(Record(readings));
        using var lab = await Lab(unit, LabType.Chem);
        var conductometer = ((ILabDevice)lab).AvailableSensors.Single(s => s.SensorType == SensorType.ElectricalConductivitySensor);

        Assert.Equal(ConductometerMode.K10, conductometer.GetMode());
        // Raw 50 traced with K10's k of 2 and delta of 0: (50·10+1)·2 = 1002.
        Assert.Equal(1002, conductometer.CalibratedValue, 1);

        Assert.True(await conductometer.Calibrate(3, 5));
        // Calibrate writes only the K10 pair (3 at offset 32, 5 at offset 36) and leaves the
        // neighbouring ranges' pairs unchanged.
        Assert.Equal(new[] { 1f, 0f, 3f, 5f, 1f, 0f }, Enumerable.Range(0, 6).Select(i => BitConverter.ToSingle(unit.User, 24 + 4 * i)));
        // With the new pair, (50·10+1)·3+5 = 1508, and the archive path must use the updated
        // coefficients.
        Assert.Equal((50 * 10 + 1) * 3 + 5, (await Archived(lab))[SensorType.ElectricalConductivitySensor], 1);
    }

    [Fact]
    public async Task PhysLiveAndArchiveValuesAgreeIncludingPressureOffsetAndAccelerometerRange()
    {
        var unit = new FakeUnit();
        unit.Factory(0, 1.5f);
        unit.Factory(1, -0.5f);
        unit.Factory(4, 1f);
        unit.Factory(6, 1f);
        unit.Factory(8, 100f);
        unit.Factory(14, 0.8f);
        foreach (var offset in new[] { 0, 12, 36 })
        {
            unit.UserFloat(offset, 1f);
        }
        unit.UserFloat(24, 2f);
        unit.UserFloat(28, 0.1f);
        unit.UserFloat(48, 1.5f);
        Action<byte[]> readings = r =>
        {
            Put(r, 12, 2f);
            Put(r, 28, (short)3906);
            // The accelerometer range byte is stored at offset 34 and reported back through
            // GetMode. The live and archive paths must both scale by this range for their values
            // to match.
            r[34] = (byte)AccelerometerMode.M8G;
            Put(r, 44, 1012.2f);
        };
        unit.Live = Record(readings)[..48];
        unit.Records.Add(Record(readings));
        using var lab = await Lab(unit, LabType.Phys);

        var live = Live(lab);
        Assert.Equal(5.1, live[SensorType.VoltmeterSensor], 3);
        Assert.Equal(102.8, live[SensorType.AbsolutePressureSensor], 1);
        Assert.Equal(1.0, live[SensorType.AccelerometerXSensor], 3);
        Assert.Equal(AccelerometerMode.M8G, lab.GetMode(SensorType.AccelerometerXSensor));
        var archived = await Archived(lab);
        foreach (var type in new[] { SensorType.VoltmeterSensor, SensorType.AbsolutePressureSensor, SensorType.AccelerometerXSensor })
        {
            Assert.Equal(live[type], archived[type], 2);
        }
    }
}
