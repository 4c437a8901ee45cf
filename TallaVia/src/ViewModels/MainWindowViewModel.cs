/*
 * Root view model of the main window. It owns the shared sensor collection, which the connection
 * page fills and empties through the AddSensors and RemoveSensors callbacks. The settings pages
 * and the per-sensor plot settings list are built from that collection. Opening the dashboard
 * builds a new SensorsDashboardViewModel over the current sensors and switches to tab 1, and its
 * close callback returns to tab 0. Choosing the calibration page goes through a password check.
 */
using DynamicData;
using Avalonia.Collections;
using HardwareLib.Mock;
using TallaVia.Models.Sensors;
using TallaVia.Models.Sensors.Base;
using TallaVia.ViewModels.Base;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Unit = ReactiveUI.Primitives.RxVoid;
using System.Reactive.Linq;
using System.Collections;
using HardwareLib.Enums;
using TallaVia.Models;
using TallaVia.Views;
using TallaVia.Helpers;

namespace TallaVia.ViewModels
{
    public class MainWindowViewModel : ViewModelBase
    {
        public ObservableCollection<IPage> SettingsPages { get; }

        public ObservableCollection<IPage> SensorsPages { get; }

        public IPage[] SensorConnectionPageItems { get; set; }

        public SensorsDashboardViewModel SensorsDashboard
        {
            get => _sensorsDashboard;
            set => this.RaiseAndSetIfChanged(ref _sensorsDashboard, value);
        }
        SensorsDashboardViewModel _sensorsDashboard;

        public int SelectedTab
        {
            get => _selectedTab;
            set => this.RaiseAndSetIfChanged(ref _selectedTab, value);
        }
        int _selectedTab;

        public IPage SelectedPage
        {
            get => _selectedPage;
            set
            {
                // Null selections are ignored, so the current page stays selected.
                if(value is null)
                {
                    return;
                }

                if(value is CalibrationViewModel)
                {
                    // The calibration page is set only from the password window's callbacks; the
                    // first sets it, while the second sets it and at once restores the old page,
                    // so bindings see two changes and end on the previous page.
                    PasswordWindow.OpenCheckPasswordWindow(() => this.RaiseAndSetIfChanged(ref _selectedPage, value),
                                                           () =>
                                                           {
                                                               var oldValue = _selectedPage;
                                                               this.RaiseAndSetIfChanged(ref _selectedPage, value);
                                                               this.RaiseAndSetIfChanged(ref _selectedPage, oldValue);
                                                           });
                    return;
                }

                this.RaiseAndSetIfChanged(ref _selectedPage, value);
            }
        }
        IPage _selectedPage;

        ObservableCollection<Sensor> Sensors { get; }

        IPage SensorConnectionPage { get; }

        public ReactiveCommand<Unit, Unit> OpenDashboardCommand { get; }

        public MainWindowViewModel()
        {
            Sensors = new();
            SensorsPages = new();

            Sensors.CollectionChanged += (_, _) =>
            {
                // Any change rebuilds the list from scratch, creating new
                // SensorPlotSettingsViewModel objects for every sensor.
                SensorsPages.Clear();
                SensorsPages.AddRange(Sensors.Select(sensor => new SensorPlotSettingsViewModel(sensor)));
            };

            // Collection Count changes feed the dashboard command's can-execute: it is enabled
            // only while at least one sensor exists.
            var thereAreSensors = Sensors.ObservableForProperty(sensors => sensors.Count)
                                                       .Select(x => x.Value > 0);
            OpenDashboardCommand = ReactiveCommand.Create(() =>
            {
                SensorsDashboard = new SensorsDashboardViewModel(Sensors, () =>
                {
                    SelectedTab = 0;
                    // The close callback returns to tab 0 and forces a garbage collection;
                    // SensorsDashboard keeps the old instance until the next open replaces it.
                    GC.Collect();
                });
                SelectedTab = 1;
            }, thereAreSensors);

            // The pack and calibration pages receive the same Sensors instance, so sensors added
            // through the connection page reach them too.
            SettingsPages = new(new IPage[]
            {
                new SensorsPackViewModel(Sensors),
                new LoggingViewModel(),
                new CalibrationViewModel(Sensors),
                new AboutViewModel()
            });

            SensorConnectionPage = new SensorsConnectionViewModel(AddSensors, RemoveSensors);
            SensorConnectionPageItems = new IPage[] { SensorConnectionPage };
            // Goes through the setter, which skips the password check because this is not the
            // calibration page.
            SelectedPage = SensorConnectionPage;

        }

        void AddSensors(IEnumerable<Sensor> newSensors)
        {
            Sensors.AddRange(newSensors);
        }

        void RemoveSensors(IEnumerable<Sensor> removedSensors)
        {
            Sensors.RemoveMany(removedSensors);
        }

        void AddTestSensors()
        {
            // Creates one sensor for each SensorType value, each backed by a RandomSensorDevice,
            // and adds them in a single call.
            var newSensors = Enum.GetValues(typeof(SensorType)).Cast<SensorType>().Select(type => SensorFactory.GetSensor(type, new RandomSensorDevice()));
            Sensors.AddRange(newSensors);
        }
    }
}
