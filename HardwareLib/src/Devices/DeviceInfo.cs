/*
 * Holds the name, id and connection kind of a device, and raises change notifications only for
 * IsConnected.
 */
using HardwareLib.Enums;
using ReactiveUI;

namespace HardwareLib.Devices;

public class DeviceInfo : ReactiveObject
{
    private bool _isConnected;

    public string Name { get; set; } = "";
    public string Id { get; set; } = "";

    /// <summary>
    /// A public field, so changing it raises no change notification.
    /// </summary>
    public ConnectionType ConnectionType = ConnectionType.Unknown;

    public bool IsConnected
    {
        get => _isConnected;
        set => this.RaiseAndSetIfChanged(ref _isConnected, value);
    }
}
