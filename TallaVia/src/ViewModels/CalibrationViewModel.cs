/*
 * Drives the calibration page. It lists only sensors that support some calibration step, lets the
 * user pick one, and forwards step setup and the entered reference values to a private Calibrator.
 * Selecting a sensor stops the previous one and moves the ValueChanged subscription to the new
 * sensor, so the raw and calibrated readings update live. It then starts the new sensor and resets
 * the page. The visibility flags for the step controls come from the selected sensor's
 * CalibrationSteps flags and the chosen number of steps, and are re-raised whenever either
 * changes. ApplyCalibration and ResetToDefault hand the selected sensor to the calibrator, then
 * reset the page state.
 */
using Avalonia.Media;
using HardwareLib.Enums;
using TallaVia.Models.Sensors;
using TallaVia.Models.Sensors.Base;
using TallaVia.ViewModels.Base;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media.Imaging;
using TallaVia.Models;
using TallaVia.Helpers;
using ScottPlot.Avalonia;
using System.Collections.ObjectModel;
using Unit = ReactiveUI.Primitives.RxVoid;
using System.Reactive.Linq;
using DynamicData;
using IReadOnlyList = System.Collections.Generic.IReadOnlyList<double>;

namespace TallaVia.ViewModels
{
    public class CalibrationViewModel : ViewModelBase, IPage
    {
        Calibrator _calibrator;

        public string Name { get; } = "Калибровка";
        public string ImagePath { get; } = "/Assets/Img/Calibr.png";

        public ReactiveCommand<Sensor, Unit> SelectSensorCommand { get; }
        public ReactiveCommand<Unit, Unit> BackToSelectionCommand { get; }
        public ReactiveCommand<Unit, Unit> SetupFirstStepCommand { get; }
        public ReactiveCommand<Unit, Unit> SetupSecondStepCommand { get; }

        /// <summary>
        /// Both new-value properties pass straight through to the calibrator; the WhenAnyValue
        /// subscriptions in the constructor raise notifications here when the calibrator changes
        /// them itself.
        /// </summary>
        public double SecondStepNewValue { get => _calibrator.SecondStepNewValue; set => _calibrator.SecondStepNewValue = value; }
        public double FirstStepNewValue { get => _calibrator.FirstStepNewValue; set => _calibrator.FirstStepNewValue = value; }
        
        public bool HasFirstStep => SelectedSensor is not null && SelectedSensor.CalibrationSteps.HasFlag(CalibrationSteps.First);
        public bool HasSecondStep => SelectedSensor is not null && SelectedSensor.CalibrationSteps.HasFlag(CalibrationSteps.Second);
        /// <summary>
        /// The step-count selector appears only when the flags equal First | Second exactly; any
        /// other combination gets no choice.
        /// </summary>
        public bool ShowShepNumberSelector => SelectedSensor?.CalibrationSteps == (CalibrationSteps.First | CalibrationSteps.Second);
        /// <summary>
        /// Since &amp;&amp; binds tighter than ||, this is true for a First | Second sensor set to
        /// two steps, or for a sensor whose flags are exactly Second or OnlyBoth whatever
        /// NumberOfSteps is; a First | Second sensor left at 1 step gives false.
        /// </summary>
        public bool ShowSecondStep => NumberOfSteps == 2 &&
                                                SelectedSensor?.CalibrationSteps == (CalibrationSteps.First | CalibrationSteps.Second)
                                     || SelectedSensor?.CalibrationSteps is CalibrationSteps.Second or CalibrationSteps.OnlyBoth;

        public bool IsCalibrating => _selectedSensor is not null;

        /// <summary>
        /// Значение с применением калибровки из внутренних калибраторов
        /// </summary>
        public double CalibratedValue => _calibrator.GetValueAfterCalibration(SelectedSensor);

        public int NumberOfSteps
        {
            get => _calibrator.NumberOfSteps;
            set
            {
                _calibrator.NumberOfSteps = value;
                // The value lives in the calibrator, so both NumberOfSteps and the dependent
                // ShowSecondStep must be raised by hand.
                this.RaisePropertyChanged(nameof(ShowSecondStep));
                this.RaisePropertyChanged(nameof(NumberOfSteps));
            }
        }

        public ObservableCollection<Sensor> Sensors { get; }

        public Sensor SelectedSensor
        {
            get => _selectedSensor;
            set
            {
                // The old sensor is unsubscribed before being replaced, so it no longer pushes
                // readings into this page.
                if(_selectedSensor is not null)
                {
                    _selectedSensor.ValueChanged -= UpdateValue;
                }

                this.RaiseAndSetIfChanged(ref _selectedSensor, value);

                if (_selectedSensor is not null)
                {
                    _selectedSensor.ValueChanged += UpdateValue;
                }
                // Each newly selected sensor starts from a single step, or from both when it offers only both.
                NumberOfSteps = _selectedSensor?.CalibrationSteps == CalibrationSteps.OnlyBoth ? 2 : 1;
                // These derived flags all read SelectedSensor, so they are raised only after the
                // field has been set.
                this.RaisePropertyChanged(nameof(IsCalibrating));
                this.RaisePropertyChanged(nameof(HasSecondStep));
                this.RaisePropertyChanged(nameof(HasFirstStep));
                this.RaisePropertyChanged(nameof(ShowShepNumberSelector));
                this.RaisePropertyChanged(nameof(ShowSecondStep));
            }
        }
        Sensor _selectedSensor;

        public double CurrentSensorValue
        {
            get => _currentSensorValue;
            set => this.RaiseAndSetIfChanged(ref _currentSensorValue, value);
        }
        double _currentSensorValue;

        public CalibrationViewModel(ObservableCollection<Sensor> sensors)
        {
            _calibrator = new Calibrator();
            // Keeps bindings in step when the calibrator changes the new values itself, for
            // example on Reset.
            _calibrator.WhenAnyValue(x => x.FirstStepNewValue).Subscribe(_ => this.RaisePropertyChanged(nameof(FirstStepNewValue)));
            _calibrator.WhenAnyValue(x => x.SecondStepNewValue).Subscribe(_ => this.RaisePropertyChanged(nameof(SecondStepNewValue)));

            SelectSensorCommand = ReactiveCommand.Create<Sensor>(SelectSensor);
            BackToSelectionCommand = ReactiveCommand.Create(() => { SelectSensor(null); });
            SetupFirstStepCommand = ReactiveCommand.Create(() => _calibrator.SetupStep(SelectedSensor, 1));
            SetupSecondStepCommand = ReactiveCommand.Create(() => _calibrator.SetupStep(SelectedSensor, 2));

            // Sensors whose CalibrationSteps is zero are left out; the filtered list is rebuilt in
            // full on any change to the source collection rather than patched item by item.
            Func<Sensor, bool> filterPred = s => s.CalibrationSteps != 0;
            Sensors = new(sensors.Where(filterPred));

            sensors.CollectionChanged += (_, _) =>
            {
                Sensors.Clear();
                Sensors.AddRange(sensors.Where(filterPred));
            };

            Reset();
        }

        /// <summary>
        /// Handler for the selected sensor's ValueChanged; CalibratedValue is computed on every
        /// read, so its notification is raised with each new raw value.
        /// </summary>
        public void UpdateValue(double newValue)
        {
            CurrentSensorValue = newValue;
            this.RaisePropertyChanged(nameof(CalibratedValue));
        }

        /// <summary>
        /// The parameterless constructor builds the page over Sensor.TestSensors.
        /// </summary>
        public CalibrationViewModel() : this(Sensor.TestSensors) { }

        /// <summary>
        /// Restores the step count for the current sensor, zeroes the shown reading and resets the
        /// calibrator; CurrentSensorValue stays 0 until the sensor next reports.
        /// </summary>
        void Reset()
        {
            NumberOfSteps = SelectedSensor?.CalibrationSteps == CalibrationSteps.OnlyBoth ? 2 : 1;
            CurrentSensorValue = 0;
            _calibrator.Reset();
        }

        public void ResetToDefault()
        {
            if (SelectedSensor is null)
            {
                return;
            }

            // The calibrator is reset first, so the following ApplyCalibration applies its reset
            // state to the sensor, and the page is then reset as well.
            _calibrator.Reset();
            _calibrator.ApplyCalibration(SelectedSensor);
            Reset();
        }

        public void ApplyCalibration()
        {
            if (SelectedSensor is null)
            {
                return;
            }

            _calibrator.ApplyCalibration(SelectedSensor);
            Reset();
        }

        /// <summary>
        /// The old sensor is stopped before the switch and the new one is started after it; passing
        /// null, as BackToSelectionCommand does, only stops the current sensor and clears the
        /// selection.
        /// </summary>
        void SelectSensor(Sensor sensor)
        {
            SelectedSensor?.Stop();
            SelectedSensor = sensor;
            SelectedSensor?.Start();
            Reset();
        }
    }
}
