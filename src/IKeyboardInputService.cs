using System;
using System.Collections.Generic;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.CardProcessor;

namespace Brarovo.Input.Processors.Services.Keyboard
{
    public interface IKeyboardInputService
    {
        event EventHandler<EventArgs<IRawInputItem>> KeyPressed;
        event EventHandler<EventArgs<IReadOnlyList<IHardwareKeyboardDevice>>> HardwareDevicesChanged;
        event EventHandler<EventArgs<IReaderDevicesConfig>> ConfigChanged;
        event EventHandler<EventArgs<ReaderDevice>> ReaderDeviceFound;

        void Configurate(IReaderDevicesConfig readerDevicesConfig, bool blockOnHold);
        IReadOnlyList<IHardwareKeyboardDevice> EnumerateHardwareKeyboardDevices();
    }
}
