/*
 * Reactive sensor contract with raw float and calibrated double readings, async calibration from a
 * user multiplier and delta, an untyped mode getter and setter, and Start/Stop.
 */
using System.Threading.Tasks;

using HardwareLib.Enums;

using ReactiveUI;

namespace HardwareLib.Interfaces
{
    public interface ISensorDevice : IReactiveObject
    {
        double CalibratedValue { get; }
        public SensorType SensorType { get; }
        public float RawValue { get; }
    
        Task<bool> Calibrate(float userMultiplier, float userDelta);
        Task SetMode(object mode);
        object GetMode();

        void Start();
        void Stop();
    }
}
