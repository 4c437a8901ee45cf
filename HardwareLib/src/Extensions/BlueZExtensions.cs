using Linux.Bluetooth;
using System.Threading.Tasks;
using Tmds.DBus;

namespace HardwareLib.Extensions
{
    /// <summary>
    /// BlueZ refuses to start discovery or notification that is already running, and to stop
    /// discovery that is not; these calls swallow exactly those refusals and let any other error
    /// through.
    /// </summary>
    public static class BlueZExtensions
    {
        public static async Task TryStartDiscoveringAsync(this IAdapter1 adapter)
        {
            try
            {
                await adapter.StartDiscoveryAsync();
            }
            catch (DBusException e) when (e.ErrorName == "org.bluez.Error.InProgress")
            {
            }
        }

        public static async Task TryStopDiscoveringAsync(this IAdapter1 adapter)
        {
            try
            {
                await adapter.StopDiscoveryAsync();
            }
            catch (DBusException e) when (e.ErrorName == "org.bluez.Error.Failed" && e.ErrorMessage == "No discovery started")
            {
            }
        }

        public static async Task TryStartNotifyAsync(this GattCharacteristic characteristic)
        {
            try
            {
                await characteristic.StartNotifyAsync();
            }
            catch (DBusException e) when (e.ErrorName == "org.bluez.Error.InProgress"
                                          || e.ErrorName == "org.bluez.Error.Failed" && e.ErrorMessage == "Already notifying")
            {
            }
        }
    }
}
