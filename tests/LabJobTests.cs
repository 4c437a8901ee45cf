/*
 * Drives the library's lab manager through the USB and Bluetooth lab units: discovery, connecting,
 * live readings, calibration written to one connection and read back over the other, ranges,
 * logging sessions and disconnect events. All tests share Units.Manager. Each one removes its
 * event handlers in finally, and restores any calibration or mode it changed, so later tests find
 * the units as they were. DisposeAsync drops every connection after each test. Because of that,
 * code such as ConnectedLabs.Single() can count on just the labs the test itself connected.
 */
using System.Diagnostics;
using HardwareLib.Devices.Sensors;
using HardwareLib.Dto;
using HardwareLib.Enums;
using HardwareLib.Exceptions;
using HardwareLib.Interfaces;
using HardwareLib.PlatformDepended.LinuxBluetooth;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Tests;

/// <summary>
/// The library's public calls through the ILabManager that HardwareServiceProvider.Configure serves,
/// with the real serial and BlueZ transports talking to the lab-unit stand-in. They run on the UI
/// thread, as in the program, whose dispatcher drives the labs' archive status refresh.
/// </summary>
public class LabJobTests : IAsyncLifetime
{
    public ValueTask InitializeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Closing every connection here lets the next test start with an empty ConnectedLabs.
    /// </summary>
    public async ValueTask DisposeAsync() => await Units.DisconnectAll();

    /// <summary>
    /// Throws unless the lab has exactly one sensor of that type.
    /// </summary>
    private static ISensorDevice Sensor(ILabDevice lab, SensorType type) => lab.AvailableSensors.Single(s => s.SensorType == type);

    [AvaloniaFact]
    public async Task UnitsAreFoundOverUsbAndBluetoothByTheirLabType()
    {
        var usb = await Units.Manager.GetDevicesAsync(ConnectionType.Usb);
        Assert.Contains(usb, d => d.Id == "/dev/ttyUSB0" && d.Name == "PHYS");
        Assert.Contains(usb, d => d.Id == "/dev/ttyUSB1" && d.Name == "CHEM");
        Assert.Contains(usb, d => d.Id == "/dev/ttyUSB2" && d.Name == "BIO");

        var bluetooth = await Units.Manager.GetDevicesAsync(ConnectionType.Bluetooth);
        // The names are sorted before comparing, so the order in which the scan reports them does
        // not matter.
        Assert.Equal(new[] { "BIO-0001", "CHEM-0001", "PHYS-0001" }, bluetooth.Select(d => d.Name).Order());
    }

    [AvaloniaFact]
    public async Task ConnectingBuildsTheLabsSensorsAndAnnouncesIt()
    {
        ILabDevice announced = null;
        Action<ILabDevice> onConnected = lab => announced = lab;
        Units.Manager.OnDeviceConnected += onConnected;
        try
        {
            // Connecting fills the sensor list and ArchiveSettings, and already holds a pressure
            // reading without Start being called.
            var lab = await Units.Connect(ConnectionType.Bluetooth, "PHYS");
            Assert.Same(lab, announced);
            Assert.Equal(LabType.Phys, lab.LabType);
            Assert.True(lab.DeviceInfo.IsConnected);
            Assert.Contains(lab, Units.Manager.ConnectedLabs);
            Assert.Equal(8, lab.AvailableSensors.Count);
            Assert.InRange(Sensor(lab, SensorType.AbsolutePressureSensor).CalibratedValue, 101, 101.6);
            Assert.NotNull(lab.ArchiveSettings);
        }
        finally
        {
            // Removing the handler in finally stops later connects in other tests from writing
            // into this test's local.
            Units.Manager.OnDeviceConnected -= onConnected;
        }
    }

    [AvaloniaTheory]
    [InlineData("PHYS", SensorType.VoltmeterSensor, 0.9, 5.1)]
    [InlineData("CHEM", SensorType.PhSensor, 4.4, 8.6)]
    [InlineData("BIO", SensorType.LightSensor, 240, 560)]
    public async Task StartedLabsShowChangingReadings(string labName, SensorType type, double min, double max)
    {
        var lab = await Units.Connect(ConnectionType.Usb, labName);
        var sensor = Sensor(lab, type);
        sensor.Start();
        var first = sensor.CalibratedValue;
        // The reading must change after Start, not merely be present, which shows the lab keeps
        // polling.
        Assert.True(await Units.Until(() => sensor.CalibratedValue != first, 5));
        Assert.InRange(sensor.CalibratedValue, min, max);
        sensor.Stop();
    }

    [AvaloniaFact]
    public async Task CalibrationIsWrittenToTheUnitAndReadBack()
    {
        var lab = await Units.Connect(ConnectionType.Usb, "PHYS");
        // Multiplier 2 and delta 0.5 go to the unit. Disconnecting everything afterwards forces
        // the Bluetooth connection to build new sensor objects that read the values from the unit.
        Assert.True(await Sensor(lab, SensorType.VoltmeterSensor).Calibrate(2, 0.5f));
        await Units.DisconnectAll();
        try
        {
            // The same unit over Bluetooth reads the user data back.
            var again = (SensorDevice)Sensor(await Units.Connect(ConnectionType.Bluetooth, "PHYS"), SensorType.VoltmeterSensor);
            Assert.Equal((2f, 0.5f), (again.UserMultiplier, again.UserDelta));
            // Calibrated equals raw * 2 + 0.5, compared to three decimals; a raw 1.2 gives 2.9.
            Assert.Equal(Math.Round(again.RawValue * 2 + 0.5, 3), again.CalibratedValue, 3);
        }
        finally
        {
            // The lab is found through ConnectedLabs because the Bluetooth one is connected by
            // now. Resetting to multiplier 1 and delta 0 leaves raw readings unscaled for later
            // tests.
            await Sensor(Units.Manager.ConnectedLabs.Single(), SensorType.VoltmeterSensor).Calibrate(1, 0);
        }
    }

    [AvaloniaFact]
    public async Task RangesAreSetOnTheUnit()
    {
        var phys = await Units.Connect(ConnectionType.Usb, "PHYS");
        var chem = await Units.Connect(ConnectionType.Usb, "CHEM");
        var axis = Sensor(phys, SensorType.AccelerometerZSensor);
        var conductometer = Sensor(chem, SensorType.ElectricalConductivitySensor);
        try
        {
            // The modes are set before Start, but the axis only reports M8G once it runs, hence
            // the wait on GetMode.
            await axis.SetMode(AccelerometerMode.M8G);
            await conductometer.SetMode(ConductometerMode.K10);
            axis.Start();
            conductometer.Start();
            Assert.True(await Units.Until(() => AccelerometerMode.M8G.Equals(axis.GetMode())));
            Assert.Equal(ConductometerMode.K10, conductometer.GetMode());
            // The unit counts in the new range, so the readings keep their size.
            Assert.InRange(axis.CalibratedValue, 0.98, 1.02);
            Assert.True(await Units.Until(() => conductometer.CalibratedValue is > 590 and < 1010));
        }
        finally
        {
            // Putting back M2G and K1 matters to later tests, such as the plot-settings one, which
            // expects the axis to begin at -2...+2 g.
            await axis.SetMode(AccelerometerMode.M2G);
            await conductometer.SetMode(ConductometerMode.K1);
        }
    }

    /// <summary>
    /// Runs a three-record session at one record a second, sampling the live values meanwhile.
    /// </summary>
    private static async Task<List<(DateTime Time, Dictionary<SensorType, double> Values)>> RecordSession(ILabDevice lab)
    {
        var samples = new List<(DateTime, Dictionary<SensorType, double>)>();
        // Running the first sensor keeps the live values refreshing while the unit records, so the
        // samples can be compared with the archive.
        lab.AvailableSensors.First().Start();
        lab.ArchiveSettings.LoggingInterval = LoggingInterval.Intervals[0];
        lab.ArchiveSettings.RecordsCount = 3;
        var start = DateTime.Now;
        await lab.StartRecording();
        // The status must switch to Processing as soon as StartRecording returns; the loop below
        // then waits at most 20 seconds for Done.
        Assert.Equal(ArchiveStatus.Processing, lab.ArchiveSettings.ArchiveStatus);
        while (lab.ArchiveSettings.ArchiveStatus != ArchiveStatus.Done && DateTime.Now - start < TimeSpan.FromSeconds(20))
        {
            // Every 100 ms the loop stores the time and every sensor's calibrated value, giving
            // several samples per recorded second.
            samples.Add((DateTime.Now, lab.AvailableSensors.ToDictionary(s => s.SensorType, s => s.CalibratedValue)));
            await Task.Delay(100);
        }
        lab.AvailableSensors.First().Stop();
        Assert.Equal(ArchiveStatus.Done, lab.ArchiveSettings.ArchiveStatus);
        // Subtracting (start - MinValue) turns each time into an offset from DateTime.MinValue. A
        // sample taken 1.2 s after start becomes MinValue plus 1.2 s, matching the
        // DateTime.MinValue.AddSeconds(i) used for record i.
        return samples.Select(s => (s.Item1 - (start - DateTime.MinValue), s.Item2)).ToList();
    }

    [AvaloniaFact]
    public async Task ALoggingSessionRecordsAtItsIntervalUntilDone()
    {
        var lab = await Units.Connect(ConnectionType.Usb, "PHYS");
        await RecordSession(lab);
        // Three values per series is the RecordsCount set in RecordSession.
        Assert.Equal(3, (await lab.ReadArchiveData())!.First().Values.Length);
    }

    [AvaloniaTheory]
    [InlineData("BIO")]
    [InlineData("CHEM")]
    public async Task TheArchiveReadsBackOverUsbAndBluetoothAsTheLiveValuesWere(string labName)
    {
        var usb = await Units.Connect(ConnectionType.Usb, labName);
        var samples = await RecordSession(usb);
        var overUsb = await usb.ReadArchiveData();
        // An already cancelled token makes ReadArchiveData return null rather than data.
        Assert.Null(await usb.ReadArchiveData(new CancellationToken(true)));
        await Units.DisconnectAll();

        var ble = await Units.Connect(ConnectionType.Bluetooth, labName);
        var overBluetooth = await ble.ReadArchiveData();
        // The series read over Bluetooth must match the USB ones value for value.
        Assert.Equal(overUsb!.Select(a => a.Values), overBluetooth!.Select(a => a.Values));
        // A Bluetooth exchange with no timeout ends when its token is cancelled.
        var exchange = (await LinuxBluetoothAdapter.GetInstance()).SendWithResponse(ble.DeviceInfo, HardwareLib.Commands.ArchiveControl_Info(), 0, new CancellationToken(true));
        // Racing the exchange against a 3000 ms delay checks that it finishes on its own instead
        // of hanging.
        Assert.Same(exchange, await Task.WhenAny(exchange, Task.Delay(3000)));
        Assert.Null(await exchange);
        await Task.Delay(300);

        foreach (var series in overUsb)
        {
            for (var i = 0; i < series.Values.Length; i++)
            {
                // The nearest live sample to record i, taken i seconds after the start.
                var at = DateTime.MinValue.AddSeconds(i);
                var live = samples.MinBy(s => Math.Abs((s.Time - at).TotalSeconds)).Values[series.SensorType];
                // Light and conductivity allow ±15, humidity ±1.2 and every other sensor ±0.3. A
                // live pH of 7.0 therefore admits 6.7 to 7.3.
                var tolerance = series.SensorType switch
                {
                    SensorType.LightSensor or SensorType.ElectricalConductivitySensor => 15,
                    SensorType.HumiditySensor => 1.2,
                    _ => 0.3
                };
                Assert.InRange(series.Values[i], live - tolerance, live + tolerance);
            }
        }
    }

    [AvaloniaFact]
    public async Task DisconnectingByTheUserAndUnpluggingAUsbUnitAreAnnounced()
    {
        var events = new List<(ILabDevice Lab, Exception Error)>();
        Action<ILabDevice, Exception> onDisconnected = (lab, error) => events.Add((lab, error));
        Units.Manager.OnDeviceDisconnected += onDisconnected;
        var found = 0;
        Action onFound = () => found++;
        Units.Manager.OnDeviceFound += onFound;
        // The temp file's name is kept but the file deleted, so it only exists once the started
        // unit process creates it.
        var ready = Path.GetTempFileName();
        File.Delete(ready);
        // The extra CHEM unit on /dev/ttyUSB3 runs in its own process, taken from the LAB_STUB_DIR
        // environment variable, so the test can end it without touching the shared units.
        using var unit = Process.Start("/usr/bin/python3",
            $"{Environment.GetEnvironmentVariable("LAB_STUB_DIR")}/lab_unit.py --no-bluez CHEM:/dev/ttyUSB3 --ready-file {ready}");
        try
        {
            var lab = await Units.Connect(ConnectionType.Bluetooth, "BIO");
            await Units.Manager.DisconnectLab(lab.DeviceInfo);
            // A disconnect the user asks for is reported once, with a null error.
            Assert.Equal((lab, (Exception)null), Assert.Single(events));
            Assert.Empty(Units.Manager.ConnectedLabs);
            // BlueZ forgot the unit on disconnect; the next scan finds it again and says so.
            await Units.Manager.GetDevicesAsync(ConnectionType.Bluetooth);
            Assert.True(await Units.Until(() => found > 0));

            // Waits for the process to create the ready file before asking for its port.
            Assert.True(await Units.Until(() => File.Exists(ready)));
            var usb = (await Units.Manager.GetDevicesAsync(ConnectionType.Usb)).Single(d => d.Id == "/dev/ttyUSB3");
            var unplugged = await Units.Manager.ConnectToLab(usb);
            unplugged.AvailableSensors.First().Start();
            // The USR1 signal goes to the unit's process while a sensor is polling. The second
            // event must then name this lab and carry a DisconnectedException.
            Process.Start("kill", $"-USR1 {unit.Id}")!.WaitForExit();
            Assert.True(await Units.Until(() => events.Count > 1));
            Assert.Same(unplugged, events[1].Lab);
            Assert.IsType<DisconnectedException>(events[1].Error);
        }
        finally
        {
            Units.Manager.OnDeviceDisconnected -= onDisconnected;
            Units.Manager.OnDeviceFound -= onFound;
            // Killing the process in finally ends it even when an assertion fails; the using only
            // disposes the Process object.
            unit.Kill();
        }
    }
}
