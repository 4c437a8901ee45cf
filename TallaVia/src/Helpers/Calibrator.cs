/*
 * Turns one or two reference readings into a linear correction, raw * Multiplier + Delta, for a
 * sensor. SetupStep records the raw reading for step 1 or 2, while the user enters
 * FirstStepNewValue and SecondStepNewValue. GetValueAfterCalibration computes Multiplier and Delta
 * from these values and previews the corrected reading. ApplyCalibration sends the stored
 * Multiplier and Delta to the device, so it relies on a preview having run since the last change.
 * Reset clears both steps and restores the identity correction.
 */
using System.Threading.Tasks;
using DynamicData;
using ReactiveUI;
using static HardwareLib.Constants.SensorConstants;
using System;
using TallaVia.Models.Sensors.Base;

namespace TallaVia.Helpers;

public class Calibrator : ReactiveObject
{
    private int _numberOfSteps;

    public int NumberOfSteps
    {
        get => _numberOfSteps;
        set => this.RaiseAndSetIfChanged(ref _numberOfSteps, value);
    }
    
    private double _delta;
    private double Delta
    {
        get => _delta;
        set => this.RaiseAndSetIfChanged(ref _delta, value);
    }

    private double _multiplier = 1;
    
    private double Multiplier
    {
        get => _multiplier;
        set => this.RaiseAndSetIfChanged(ref _multiplier, value);
    }


    private double? _firstStepRawValue;
    private double _firstStepNewValue;
    public double FirstStepNewValue
    {
        get => _firstStepNewValue;
        set => this.RaiseAndSetIfChanged(ref _firstStepNewValue, value);
    }

    private double? _secondStepRawValue;
    private double _secondStepNewValue;
    public double SecondStepNewValue
    {
        get => _secondStepNewValue;
        set => this.RaiseAndSetIfChanged(ref _secondStepNewValue, value);
    }

    public double GetValueAfterCalibration(Sensor sensor)
    {
        if (sensor is null) 
            return 0;

        // Until every required raw reading is captured, the preview falls back to the sensor's
        // normal value.
        if (_firstStepRawValue == null ||
            _secondStepRawValue == null && NumberOfSteps == 2)
        {
            return sensor.LastValue;
        }
            
        // One step only shifts the scale. Raw 10 with a target of 12 gives Delta 2.
        if (NumberOfSteps == 1)
            Delta = FirstStepNewValue - _firstStepRawValue!.Value;
        else
        {
            // Two points fix a line. Raw 10 → 0 and raw 20 → 100 give Multiplier 10 and Delta
            // -100, so raw 15 previews as 50.
            Multiplier = (SecondStepNewValue - FirstStepNewValue) / (_secondStepRawValue!.Value - _firstStepRawValue!.Value);
            Delta = FirstStepNewValue - Multiplier * _firstStepRawValue!.Value;
        }

        // Rounds to the decimal places that SensorsAccuracy gives for this sensor type.
        return Math.Round(sensor.RawValue * Multiplier + Delta,
            SensorsAccuracy[sensor.SensorType]);
    }

    public void Reset()
    {
        _firstStepRawValue = null;
        FirstStepNewValue = 0;
        _secondStepRawValue = null;
        SecondStepNewValue = 0;
        Delta = 0;
        Multiplier = 1;
    }

    public async Task ApplyCalibration(Sensor sensor)
    {
        // A one-step calibration is sent with multiplier 1, whatever Multiplier holds.
        double multiplyValue = NumberOfSteps == 2 ? Multiplier : 1;
        var result = await sensor.SensorDevice.Calibrate((float)multiplyValue, (float)Delta);
        if (!result)
        {
            // When the device reports failure, shows an error message box.
            MessageBoxProvider.SimpleMessage("Калибровка не была выполнена", "Произошла ошибка", MessageBox.Avalonia.Enums.Icon.Error);
        }
    }

    public void SetupStep(Sensor sensor, int step)
    {
        // Steps other than 1 and 2 are ignored.
        switch (step)
        {
            case 1:
                _firstStepRawValue = sensor.RawValue;
                break;
            case 2:
                _secondStepRawValue = sensor.RawValue;
                break;
        }
    }
}
