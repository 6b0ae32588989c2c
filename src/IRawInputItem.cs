using Brarovo.Framework.Windows;

namespace Brarovo.Input.Processors.Services.Keyboard
{
    public interface IRawInputItem
    {
        int Id { get; }
        ushort ScanCode { get; }
        WinApi.VirtualKeyCode VirtualKeyCode { get; }
        bool IsKeyDown { get; }
        bool IsLeftKey { get; }
        char CharCode { get; }
        IHardwareKeyboardDevice HardwareKeyboardDevice { get; }
    }
}
