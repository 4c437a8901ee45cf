/*
 * Checks the program's view models and windows against the lab units and against SetSensorDevice,
 * whose values the test sets directly. Most tests reach the app through the main window's
 * MainWindowViewModel. They connect labs via the sensors page, with ConnectOnSensorsPage retrying
 * until sensors appear, then work the dashboard, logging, calibration and settings pages. Shared
 * state lives in Units.Manager, the main window and the static Settings. Tests restore settings,
 * ranges and selections in finally or at their end, and DisposeAsync disconnects labs and closes
 * extra windows. The last group builds sensors, calibrators, plots and converters directly to
 * check their arithmetic with exact numbers.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using HardwareLib.Devices;
using HardwareLib.Dto;
using HardwareLib.Enums;
using HardwareLib.Interfaces;
using ReactiveUI;
using System.Reactive.Linq;
using TallaVia.Helpers;
using TallaVia.Models;
using TallaVia.Models.Sensors;
using TallaVia.Models.Sensors.Base;
using TallaVia.ViewModels;
using TallaVia.Views;
using Xunit;

namespace Tests;

/// <summary>
/// A sensor device whose reading the test sets.
/// </summary>
public class SetSensorDevice : ReactiveObject, ISensorDevice
{
    /// <summary>
    /// The backing field lets RaiseAndSetIfChanged notify only when the value actually changes.
    /// </summary>
    private float _rawValue;
    public SensorType SensorType { get; init; }
    public object Mode { get; set; }
    public float RawValue { get => _rawValue; set => this.RaiseAndSetIfChanged(ref _rawValue, value); }
    /// <summary>
    /// No calibration is applied here, so any converted value a test sees comes from the Sensor,
    /// Calibrator or page under test.
    /// </summary>
    public double CalibratedValue => RawValue;
    public (float, float) Calibration { get; private set; }
    /// <summary>
    /// The pair is stored for the test to read; the result is false only for (0, 0), the default of
    /// the tuple.
    /// </summary>
    public Task<bool> Calibrate(float userMultiplier, float userDelta) => Task.FromResult((Calibration = (userMultiplier, userDelta)) != default);
    /// <summary>
    /// Stores the mode, which GetMode returns, and completes at once.
    /// </summary>
    public Task SetMode(object mode) => Task.FromResult(Mode = mode);
    public object GetMode() => Mode;
    public void Start() { }
    public void Stop() { }
}

/// <summary>
/// The program's screens as App and MainWindowViewModel build them, under
/// Avalonia.Headless, with the lab-unit stand-in behind the library.
/// </summary>
public class ProgramTests : IAsyncLifetime
{
    public ValueTask InitializeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Closing every window except the main one removes dialogs and password windows, so Dialog and
    /// the PasswordWindow lookup in the next test cannot match leftovers.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Units.DisconnectAll();
        // ToArray takes a snapshot, so closing windows cannot disturb the enumeration.
        foreach (var window in TestApp.Windows.Where(w => w != TestApp.Desktop.MainWindow).ToArray())
        {
            window.Close();
        }
    }

    /// <summary>
    /// Every test reaches the program through the main window's data context; it fails if that is
    /// not a MainWindowViewModel.
    /// </summary>
    private static MainWindowViewModel Main => (MainWindowViewModel)TestApp.Desktop.MainWindow!.DataContext!;

    /// <summary>
    /// Single throws unless exactly one settings page has that type.
    /// </summary>
    private static T Page<T>() => Main.SettingsPages.OfType<T>().Single();

    private static SensorsConnectionViewModel SensorsPage => (SensorsConnectionViewModel)Main.SensorConnectionPageItems[0];

    /// <summary>
    /// Tries to connect the named unit from the sensors page and returns the sensors the page made
    /// for it, keyed by the device id.
    /// </summary>
    private static async Task<Sensor[]> ConnectOnSensorsPage(ConnectionType type, string lab)
    {
        var page = SensorsPage;
        page.IsBluetoothTab = type == ConnectionType.Bluetooth;
        var device = await Units.Find(type, lab);
        var before = page.AvailableSensors.Count;
        // The page drops a choice while it is still busy with the one before (and its refresh).
        Assert.True(await TestApp.Until(() =>
        {
            // ConnectToDevice is started but not awaited; the choice is repeated on each poll
            // until the sensor count grows, then no more calls are made.
            if (page.AvailableSensors.Count == before) page.ConnectToDevice(device);
            return page.AvailableSensors.Count > before;
        }, 20));
        return page.ConnectedSensors[device.Id];
    }

    /// <summary>
    /// Returns the most recent window showing the text in any TextBlock, or null when none does.
    /// </summary>
    private static Window Dialog(string text) => TestApp.Windows.LastOrDefault(w =>
        w.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains(text) == true));

    /// <summary>
    /// Raises the click on the first button whose content is exactly that string, without pointer
    /// input; it throws if there is none.
    /// </summary>
    private static void Click(Window window, string content) =>
        window.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task TheMainWindowOpensWithItsMenuOfPages()
    {
        var window = TestApp.Desktop.MainWindow!;
        Assert.IsType<MainWindowView>(window);
        Assert.Equal(new[] { "Датчики" }, Main.SensorConnectionPageItems.Select(p => p.Name));
        Assert.Equal(new[] { "Связка датчиков", "Сеанс автономной работы", "Калибровка", "О программе" }, Main.SettingsPages.Select(p => p.Name));
        Assert.Same(SensorsPage, Main.SelectedPage);
        Assert.True(await TestApp.Until(() => window.GetVisualDescendants().OfType<SensorsConnectionView>().Any()));

        // The calibration page is skipped because selecting it opens a PasswordWindow instead of
        // switching pages.
        foreach (var page in Main.SettingsPages.Where(p => p is not CalibrationViewModel))
        {
            Main.SelectedPage = page;
            // The view type name is taken from the view model's, for example AboutViewModel to
            // AboutView.
            Assert.True(await TestApp.Until(() => window.GetVisualDescendants().Any(v => v.GetType().Name == page.GetType().Name.Replace("ViewModel", "View"))));
        }
        // No page may have shown a text beginning with "Not Found".
        Assert.DoesNotContain(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("Not Found") == true);
        Main.SelectedPage = SensorsPage;
    }

    [AvaloniaFact]
    public async Task TheSensorsPageListsConnectsTogglesAndDisconnectsUnits()
    {
        var page = SensorsPage;
        // The Bluetooth list fills without help before the explicit refresh below is called.
        Assert.True(await TestApp.Until(() => page.BluetoothDevices.Length > 0));
        await page.RefreshDevices();
        Assert.Contains(page.BluetoothDevices, d => d.Name == "CHEM-0001");
        Assert.Contains(page.UsbDevices, d => d.Name == "CHEM");

        var sensors = await ConnectOnSensorsPage(ConnectionType.Bluetooth, "CHEM");
        Assert.Equal(3, sensors.Length);
        // Each connected sensor gets a settings page with the same name, in the same order.
        Assert.Equal(sensors.Select(s => s.Name), Main.SensorsPages.Select(p => p.Name));
        // The cast reaches CanExecute, which the reactive command only exposes through ICommand.
        Assert.True(((System.Windows.Input.ICommand)Main.OpenDashboardCommand).CanExecute(null));
        // Choosing the connected unit again leaves its connection as it is.
        var unit = Units.Manager.ConnectedLabs.Single();
        await page.ConnectToDevice(unit.DeviceInfo);
        Assert.Same(unit, Units.Manager.ConnectedLabs.Single());
        Assert.Equal(sensors, page.AvailableSensors);

        // Leaving a sensor out turns it off and removes its page, dropping from three pages to
        // two. The second toggle brings it back before the disconnect.
        page.ToggleIncludeSensor(sensors[0]);
        Assert.False(sensors[0].IsOn);
        Assert.Equal(2, Main.SensorsPages.Count);
        page.ToggleIncludeSensor(sensors[0]);

        // The command ends when the unit is disconnected.
        await page.DisconnectDeviceCommand.Execute(unit.DeviceInfo);
        Assert.Empty(Units.Manager.ConnectedLabs);
        Assert.Empty(page.AvailableSensors);
        Assert.Empty(Main.SensorsPages);

        // A port with no unit behind it is refused with a message.
        page.ConnectToDevice(new DeviceInfo { Id = "/dev/ttyS0", Name = "ttyS0", ConnectionType = ConnectionType.Usb });
        Assert.True(await TestApp.Until(() => Dialog("Подключаемое устройство не поддерживается") is not null));
    }

    [AvaloniaFact]
    public async Task ThePackPlotHoldsTheSensorsChosenOnThePackPage()
    {
        var sensors = await ConnectOnSensorsPage(ConnectionType.Usb, "BIO");
        // The pack page holds the very Sensor objects the sensors page made, not copies.
        Assert.Same(Main.SettingsPages.OfType<SensorsPackViewModel>().Single().Sensors.First(), sensors[0]);
        sensors[0].InPack = true;
        sensors[3].InPack = true;
        Main.OpenDashboardCommand.Execute().Subscribe();
        // The pack plot keeps only the sensors marked InPack, in list order, and becomes the
        // dashboard's main plot.
        Assert.Equal(new[] { sensors[0], sensors[3] }, Main.SensorsDashboard.SensorsPackPlot!.SensorPlots.Select(p => p.Sensor));
        Assert.Same(Main.SensorsDashboard.SensorsPackPlot.Plot, Main.SensorsDashboard.Plot);
        // Stopping every plot, clearing InPack and going back to tab 0 returns the shared main
        // window to its state before the test.
        foreach (var plot in Main.SensorsDashboard.SensorPlots) plot.Stop();
        Main.SensorsDashboard.SensorsPackPlot.Stop();
        sensors[0].InPack = sensors[3].InPack = false;
        Main.SelectedTab = 0;
    }

    [AvaloniaFact]
    public async Task PlotSettingsSendTheAccelerometerRangeToTheUnit()
    {
        var sensors = await ConnectOnSensorsPage(ConnectionType.Usb, "PHYS");
        var settings = Main.SensorsPages.OfType<SensorPlotSettingsViewModel>().Single(p => p.Name == "Датчик ускорения. Ось Z");
        try
        {
            Assert.Equal("-2...+2 g", settings.SelectedRange.ToString());
            // Range index 2 must reach the unit as M8G, seen through GetMode once the sensor runs.
            settings.SelectedRange = settings.Ranges[2];
            var axis = sensors.Single(s => s.SensorType == SensorType.AccelerometerZSensor);
            axis.Start();
            Assert.True(await TestApp.Until(() => AccelerometerMode.M8G.Equals(axis.SensorDevice.GetMode())));
            // Polling time entry 2 gives a plot interval of 1000.
            settings.SelectedPollingTime = SensorPlotSettingsViewModel.PollingTimeList[2];
            Assert.Equal(1000, axis.PlotInterval);
            // The pages are built anew when the sensors change; the chosen interval stays.
            SensorsPage.ToggleIncludeSensor(sensors[0]);
            SensorsPage.ToggleIncludeSensor(sensors[0]);
            Assert.Equal(1000, axis.PlotInterval);
        }
        finally
        {
            // Puts the axis back on its first range, -2...+2 g, as the test found it.
            settings.SelectedRange = settings.Ranges[0];
        }

        // Conductometers of two connections share the range chosen on one of them.
        var conductometers = new List<Sensor>();
        // The same CHEM unit is connected once over USB and once over Bluetooth, so two
        // conductometer Sensor objects exist together.
        foreach (var type in new[] { ConnectionType.Usb, ConnectionType.Bluetooth })
        {
            conductometers.Add((await ConnectOnSensorsPage(type, "CHEM")).Single(s => s.SensorType == SensorType.ElectricalConductivitySensor));
        }
        var told = new List<string>();
        // Records the property names the second conductometer raises, to show it tells listeners
        // of the shared range.
        conductometers[1].PropertyChanged += (_, e) => told.Add(e.PropertyName);
        try
        {
            conductometers[0].SelectedRange = conductometers[0].Ranges[3];
            Assert.Equal(conductometers[0].SelectedRange, conductometers[1].SelectedRange);
            Assert.Contains(nameof(Sensor.SelectedRange), told);
        }
        finally
        {
            // The conductometers go back to range index 1.
            conductometers[0].SelectedRange = conductometers[0].Ranges[1];
        }
    }

    [AvaloniaFact]
    public async Task TheDashboardShowsTablesAndPlotsAndPausesAfterTheExperimentTime()
    {
        // With nothing connected, the dashboard cannot be opened; this relies on DisposeAsync
        // having disconnected earlier tests' labs.
        Assert.False(((System.Windows.Input.ICommand)Main.OpenDashboardCommand).CanExecute(null));
        var sensors = await ConnectOnSensorsPage(ConnectionType.Bluetooth, "PHYS");
        // The experiment time is cut to 2 of the first time unit so the dashboard pauses soon; the
        // old values return in finally.
        var (time, unit) = (Settings.ExperimentTime, Settings.TimeUnit);
        Settings.ExperimentTime = 2;
        Settings.TimeUnit = TimeUnit.TimeUnits[0];
        try
        {
            Main.OpenDashboardCommand.Execute().Subscribe();
            var dashboard = Main.SensorsDashboard;
            var pausedOnUiThread = false;
            // Using |= keeps the flag true once an IsPaused change has arrived on the UI thread.
            dashboard.PropertyChanged += (_, e) => pausedOnUiThread |= e.PropertyName == nameof(dashboard.IsPaused) && Dispatcher.UIThread.CheckAccess();
            Assert.Equal(1, Main.SelectedTab);
            Assert.Equal(sensors.Length, dashboard.SensorPlots.Length);
            Assert.False(dashboard.MeasureGraphicsToggle);
            Assert.Equal("Измерения", dashboard.Title);
            Assert.True(await TestApp.Until(() => dashboard.Table.ItemsSource!.Cast<double[]>().Any()));
            // The table has one column for each sensor plus one more.
            Assert.Equal(sensors.Length + 1, dashboard.Table.Columns.Count);

            dashboard.SelectSensorPlot(dashboard.SensorPlots[1]);
            Assert.True(dashboard.MeasureGraphicsToggle);
            Assert.Same(dashboard.SensorPlots[1].Plot, dashboard.Plot);
            // The horizontal span is read before ZoomIn, so zooming must shrink it.
            var xSpan = dashboard.Plot!.Plot.Axes.GetLimits().HorizontalSpan;
            dashboard.ZoomIn();
            Assert.True(dashboard.Plot.Plot.Axes.GetLimits().HorizontalSpan < xSpan);

            // Pausing must reach the dashboard and every sensor plot once the experiment time has
            // run out.
            Assert.True(await TestApp.Until(() => dashboard.IsPaused, 5));
            Assert.True(pausedOnUiThread);
            Assert.True(dashboard.SensorPlots.All(p => p.IsPaused));

            // GoToMainMenu is held without awaiting because it waits for the confirmation dialog.
            // Clicking "Да" finishes it and returns to tab 0.
            var leaving = dashboard.GoToMainMenu();
            Assert.True(await TestApp.Until(() => Dialog("Вы уверены") is not null));
            Click(Dialog("Вы уверены"), "Да");
            await leaving;
            Assert.Equal(0, Main.SelectedTab);
        }
        finally
        {
            (Settings.ExperimentTime, Settings.TimeUnit) = (time, unit);
        }
    }

    [AvaloniaFact]
    public async Task TheLoggingPageRecordsASessionAndOpensItsArchive()
    {
        var logging = Page<LoggingViewModel>();
        await ConnectOnSensorsPage(ConnectionType.Usb, "CHEM");
        // The logging page picks the connected CHEM lab by itself.
        Assert.Equal("CHEM", logging.SelectedLab.Name);
        logging.SelectedLab.ArchiveSettings.LoggingInterval = logging.Intervals[0];
        // Two records at the first interval make the session finish within the 15 allowed for
        // Done.
        logging.SelectedLab.ArchiveSettings.RecordsCount = 2;
        logging.StartArchiveRecordCommand.Execute().Subscribe();
        Assert.True(await TestApp.Until(() => logging.ArchiveStatusName == ArchiveStatus.Processing.GetName()));
        Assert.True(await TestApp.Until(() => logging.SelectedLab.ArchiveSettings.ArchiveStatus == ArchiveStatus.Done, 15));
        Assert.Equal(ArchiveStatus.Done.GetDescription(), logging.ArchiveStatusDescription);

        logging.StartWorkWithArchiveCommand.Execute().Subscribe();
        Assert.True(await TestApp.Until(() => logging.ArchiveTabSelected));
        // The archive opens with one chart for each of CHEM's three sensors.
        Assert.Equal(new[] { "Датчик T эксп.", "Датчик pH", "Датчик электропроводимости" }, logging.ArchiveView.ArchiveCharts.Select(c => c.SensorName));
        logging.ArchiveView.GoBackCommand.Execute().Subscribe();
        Assert.False(logging.ArchiveTabSelected);
    }

    [AvaloniaFact]
    public void TheArchiveViewTogglesSeriesAndShowsATable()
    {
        // The last row's time of 10.0 is record index 2 times 5 seconds, so the 5000 is read as
        // milliseconds between records.
        var archive = new ArchiveViewModel(new[]
        {
            new ArchiveData(SensorType.TempSensor, new[] { 20.0, 21.0, 22.0 }),
            new ArchiveData(SensorType.PhSensor, new[] { 7.0, 7.1, 7.2 })
        }, 5000, () => { });

        // The time column comes first, then each sensor's name with its unit.
        Assert.Equal(new[] { "Время (с)", "Датчик T эксп. (°С)", "Датчик pH (pH)" }, archive.Table.Columns.Select(c => (string)c.Header));
        Assert.Equal(new[] { 10.0, 22.0, 7.2 }, archive.Table.ItemsSource!.Cast<double[]>().Last());
        archive.ArchiveCharts[1].IsEnabled = false;
        // Disabling a chart hides its scatter series.
        Assert.False(archive.ArchiveCharts[1].Scatter.IsVisible);
        archive.MeasureGraphicsToggle = true;
        Assert.True(archive.MeasureGraphicsToggle);
    }

    /// <summary>
    /// The voltmeter's user delta as the PHYS unit holds it, read over Bluetooth.
    /// </summary>
    private static async Task<float> UnitVoltmeterDelta()
    {
        // A new Bluetooth connection makes the sensor read the delta stored on the unit. The lab
        // is then disconnected again, leaving only the page's USB connection.
        var lab = await Units.Connect(ConnectionType.Bluetooth, "PHYS");
        var delta = ((HardwareLib.Devices.Sensors.SensorDevice)lab.AvailableSensors.Single(s => s.SensorType == SensorType.VoltmeterSensor)).UserDelta;
        await Units.Manager.DisconnectLab(lab.DeviceInfo);
        return delta;
    }

    [AvaloniaFact]
    public async Task CalibrationOpensBehindThePasswordAndWritesToTheUnit()
    {
        var calibration = Page<CalibrationViewModel>();
        Main.SelectedPage = calibration;
        Assert.True(await TestApp.Until(() => TestApp.Windows.OfType<PasswordWindow>().Any()));
        var password = TestApp.Windows.OfType<PasswordWindow>().Single();
        // The first entry is refused: the attempts label shows and the page stays unselected. Only
        // the second entry switches to calibration.
        password.FindControl<TextBox>("PasswordField")!.Text = "1234";
        Click(password, "Войти");
        Assert.True(password.FindControl<Label>("Attempts")!.IsVisible);
        Assert.NotSame(calibration, Main.SelectedPage);
        password.FindControl<TextBox>("PasswordField")!.Text = "12345";
        Click(password, "Войти");
        Assert.Same(calibration, Main.SelectedPage);

        var voltmeter = (await ConnectOnSensorsPage(ConnectionType.Usb, "PHYS")).Single(s => s.SensorType == SensorType.VoltmeterSensor);
        calibration.SelectSensorCommand.Execute(voltmeter).Subscribe();
        // The voltmeter offers a first step, a second step and the choice between them.
        Assert.True(calibration.HasFirstStep && calibration.HasSecondStep && calibration.ShowShepNumberSelector);
        calibration.SetupFirstStepCommand.Execute().Subscribe();
        // One captured point whose new value is raw + 1 gives an offset of +1, so the calibrated
        // value is raw + 1.
        calibration.FirstStepNewValue = voltmeter.RawValue + 1;
        Assert.Equal(Math.Round(voltmeter.RawValue + 1, 3), calibration.CalibratedValue, 3);
        calibration.ApplyCalibration();
        // The 800 ms waits give the write time to reach the unit before it is read back over
        // Bluetooth.
        await Task.Delay(800);
        Assert.Equal(1f, await UnitVoltmeterDelta(), 3);
        calibration.ResetToDefault();
        await Task.Delay(800);
        // ResetToDefault writes a delta of 0 back to the unit.
        Assert.Equal(0f, await UnitVoltmeterDelta());
        calibration.BackToSelectionCommand.Execute().Subscribe();
        // Back at the choice, the sensor's lab is no longer read.
        await Task.Delay(500);
        var last = voltmeter.RawValue;
        await Task.Delay(1000);
        Assert.Equal(last, voltmeter.RawValue);
        Main.SelectedPage = SensorsPage;
    }

    [AvaloniaFact]
    public void TheAboutPageLinksTheDocumentationBesideTheProgram()
    {
        var about = Page<AboutViewModel>();
        Assert.Equal("О программе", about.Name);
        // The path is passed as the message, so a failure shows where the file was looked for.
        Assert.True(File.Exists(about.HtmlDocumentationLink), about.HtmlDocumentationLink);
    }

    [AvaloniaFact]
    public void TheCalibratorFitsAnOffsetOrALine()
    {
        var device = new SetSensorDevice { SensorType = SensorType.VoltmeterSensor, RawValue = 10 };
        var sensor = SensorFactory.GetSensor(SensorType.VoltmeterSensor, device);
        var calibrator = new Calibrator { NumberOfSteps = 1 };
        // Before any step is set, the reading passes through unchanged.
        Assert.Equal(10, calibrator.GetValueAfterCalibration(sensor));
        // SetupStep captures the current raw value, 10, as the point; the new value 12 makes an
        // offset of +2, so raw 5 becomes 7.
        calibrator.SetupStep(sensor, 1);
        calibrator.FirstStepNewValue = 12;
        device.RawValue = 5;
        Assert.Equal(7, calibrator.GetValueAfterCalibration(sensor));

        calibrator.NumberOfSteps = 2;
        device.RawValue = 10;
        calibrator.SetupStep(sensor, 1);
        calibrator.FirstStepNewValue = 0;
        // Until the second point is captured the reading is shown as it is.
        Assert.Equal(10, calibrator.GetValueAfterCalibration(sensor));
        device.RawValue = 20;
        calibrator.SetupStep(sensor, 2);
        calibrator.SecondStepNewValue = 100;
        device.RawValue = 15;
        // Points (10 → 0) and (20 → 100) give slope 10 and delta 0 - 10 * 10 = -100, so raw 15
        // becomes 150 - 100 = 50.
        Assert.Equal(50, calibrator.GetValueAfterCalibration(sensor));
        calibrator.ApplyCalibration(sensor).Wait();
        // Applying writes the fitted line's multiplier and delta to the device.
        Assert.Equal((10f, -100f), device.Calibration);

        // A pH sensor offers only both steps: the page fits and writes the line through both points.
        var phDevice = new SetSensorDevice { SensorType = SensorType.PhSensor, RawValue = 3 };
        var ph = SensorFactory.GetSensor(SensorType.PhSensor, phDevice);
        var page = new CalibrationViewModel(new() { ph });
        page.SelectSensorCommand.Execute(ph).Subscribe();
        page.SetupFirstStepCommand.Execute().Subscribe();
        page.FirstStepNewValue = 4;
        phDevice.RawValue = 5;
        page.SetupSecondStepCommand.Execute().Subscribe();
        page.SecondStepNewValue = 7;
        phDevice.RawValue = 4;
        // Points (3 → 4) and (5 → 7) give slope 1.5 and delta 4 - 1.5 * 3 = -0.5, so raw 4 becomes
        // 6 - 0.5 = 5.5.
        Assert.Equal(5.5, page.CalibratedValue);
        page.ApplyCalibration();
        Assert.Equal((1.5f, -0.5f), phDevice.Calibration);
    }

    [AvaloniaFact]
    public void RangesConvertReadingsAndFollowTheDevicesMode()
    {
        var thermometer = SensorFactory.GetSensor(SensorType.TempSensor, new SetSensorDevice { SensorType = SensorType.TempSensor, RawValue = 100 });
        Assert.Equal(new[] { "-40...+165 °С", "-40...+329 °F" }, thermometer.Ranges.Select(r => r.ToString()));
        Assert.Equal(100, thermometer.LastValue);
        var told = new List<string>();
        thermometer.PropertyChanged += (_, e) => told.Add(e.PropertyName);
        // Switching to °F must also raise Unit. 100 °C becomes 100 * 9 / 5 + 32 = 212.
        thermometer.SelectedRange = thermometer.Ranges[1];
        Assert.Contains(nameof(Sensor.Unit), told);
        Assert.Equal(212, thermometer.LastValue);
        Assert.Equal("°F", thermometer.Unit);

        var teslameter = SensorFactory.GetSensor(SensorType.TeslameterSensor, new SetSensorDevice { SensorType = SensorType.TeslameterSensor, RawValue = 50 });
        teslameter.SelectedRange = teslameter.Ranges[1];
        // The second teslameter range divides the raw 50 by 1000, giving 0.05.
        Assert.Equal(0.05, teslameter.LastValue, 6);

        var accelerometer = SensorFactory.GetSensor(SensorType.AccelerometerXSensor, new SetSensorDevice { SensorType = SensorType.AccelerometerXSensor, Mode = AccelerometerMode.M4G });
        // The selected range follows the device's mode, here M4G.
        Assert.Equal("-4...+4 g", accelerometer.SelectedRange.ToString());
        var conductometer = SensorFactory.GetSensor(SensorType.ElectricalConductivitySensor, new SetSensorDevice { SensorType = SensorType.ElectricalConductivitySensor, RawValue = 500 });
        // With no mode set on the device, the conductometer counts as off: it shows 0 whatever the
        // raw value and selects the "отключен" range.
        Assert.True(conductometer.Disabled);
        Assert.Equal(0, conductometer.LastValue);
        Assert.Equal("отключен", conductometer.SelectedRange.ToString());
    }

    [AvaloniaFact]
    public async Task APlotKeepsZeroReadingsAndFollowsTheClock()
    {
        // The device's raw value stays 0, so every reading is zero.
        var plot = new SensorPlot(SensorFactory.GetSensor(SensorType.VoltmeterSensor, new SetSensorDevice { SensorType = SensorType.VoltmeterSensor }));
        plot.Start();
        try
        {
            Assert.True(await TestApp.Until(() => plot.GetData().values.Length > 2));
            // Zero readings are kept as values, not turned into NaN.
            Assert.False(plot.LastValueIsNaN);
            // A tick that comes a second late moves the view by all the time that passed.
            var left = plot.Plot.Plot.Axes.GetLimits().Left;
            var since = DateTime.Now;
            // Sleeping blocks the UI thread so no plot ticks run. After waiting past 1.7 s in all,
            // the left axis limit must have moved by the whole elapsed time, within 0.25 s.
            Thread.Sleep(1500);
            await TestApp.Until(() => DateTime.Now - since > TimeSpan.FromSeconds(1.7));
            Assert.Equal((DateTime.Now - since).TotalSeconds, plot.Plot.Plot.Axes.GetLimits().Left - left, 0.25);
        }
        finally
        {
            plot.Stop();
        }
    }

    [AvaloniaFact]
    public void TimesAreWrittenInTheChosenFormat()
    {
        var format = Settings.TimeFormat;
        try
        {
            // 75.5 seconds is written as plain seconds, as 01:15.50 and as 00:01:15.50 in the
            // three formats.
            Assert.Equal(new[] { "75.5", "01:15.50", "00:01:15.50" }, Settings.TimeFormats.Select(item =>
            {
                Settings.SelectedTimeFormat = item;
                return TimeConverter.SecondsToString(75.5);
            }));
            // The loop leaves the last format selected; its pattern string and converter output
            // follow that format, so 3.0 becomes 00:00:03.
            Assert.Equal("чч:мм:сс", Settings.TimeFormatString);
            Assert.Equal("00:00:03", new TimeConverter().Convert(3.0, typeof(string), null, null));
        }
        finally
        {
            // The format read before the loop is restored even if an assertion fails.
            Settings.TimeFormat = format;
        }
    }
}
