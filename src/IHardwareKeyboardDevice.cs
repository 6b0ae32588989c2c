using System;

namespace Brarovo.Input.Processors.Services.Keyboard
{
    public interface IHardwareKeyboardDevice
    {
        IntPtr Handle { get; }
        string HardwareId { get; }
        string DeviceDescription { get; }
        HardwareKeyboardDevice.ConnectionPortType ConnectionPort { get; }

        bool IsConnectedTo(string deviceId);
    }
}
