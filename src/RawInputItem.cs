/*
 * Represents one keyboard event taken from Windows raw input, or built from a keyboard message.
 * Raw flags become direction, extended bit, side and corrected virtual key. Once the owning
 * device's state has processed the event, UpdateStateFromDevice copies the device and main-thread
 * modifiers into it and decides whether the event may be blocked, may interrupt other input, or
 * must be left to manual handling. Static helpers read raw input buffers and compare events to
 * each other and to later keyboard messages.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Brarovo.Framework.Common;
using Brarovo.Framework.Windows;

namespace Brarovo.Input.Processors.Services.Keyboard
{
    public sealed class RawInputItem : IRawInputItem
    {
        internal CancellationTokenSource CheckBufferCts { get; set; }
        public bool Handled;  // Помечаем что данное нажатие уже обработано
        private static int idCounter;

        public int Id { get; }
        public IntPtr DeviceHeader { get; internal set; }
        public Brarovo.Framework.Common.CardProcessor.ReaderDevice ReaderDevice { get; internal set; }

        public bool Blocked { get; internal set; }  
        internal bool IsInAdvisoryBuffer;
        internal bool IsInHoldBuffer;        
        
        internal KeyModifiers MainThreadModifiers { get; set; }
        internal KeyModifiers DeviceModifiers { get; set; }

        internal KeyboardDriver.RawSignal ReceivedSignals;
        internal KeyboardDriver.RawSignal ProcessedSignals;

        private WinApi.RawInputScanCodeFlags Flags { get; set; }

        // Помечает нажатие как дошедшее по цепочке обработки до главного потока
        internal bool MessageReceived { get; set; } 
        // Помечаем что нажатие истекло по таймеру ожидания доходимости до главного потока
        internal bool MessageTimedOut { get; set; }  

        public uint ExtraInfo { get; private set; }
        public int RepeatCount { get; private set; }
        public int PressedKeysCount { get; private set; }
        public ICollection<object> Holders { get; }
        public ICollection<object> Handlers { get; } 
        internal HardwareKeyboardDevice Device { get; set; }

        public IHardwareKeyboardDevice HardwareKeyboardDevice => Device;
        public ushort ScanCode { get; private set; }
        public WinApi.VirtualKeyCode VirtualKeyCode { get; private set; }
        public ushort AsciiChar { get; set; }
        public ushort UnicodeChar { get; set; }
        public WinApi.VirtualKeyCode CorrectedVirtualKeyCode { get; private set; }
        public int TimeStamp { get; set; }
        public int? PerformanceTickCounter { get; internal set; }
        public char CharCode { get; set; }

        public bool IsKeyDown { get; private set; }
        public bool IsBitE0Set { get; private set; }
        public bool IsLeftKey { get; private set; }
        public bool IsNoToggleModifier { get; private set; }
        public bool IsInjected { get; private set; }
        public bool IsManualOnly { get; internal set; }
        public bool CanBlockInput { get; private set; }
        public bool CanInterruptInput { get; set; }
        public RawInputItem ReverseInput { get; internal set; }

        private RawInputItem()
        {
            // Each new item takes the next value of a static counter, so ids grow in creation
            // order within the process.
            Id = idCounter++;
            Holders = new List<object>();
            Handlers = new List<object>();

            Blocked = false;
            RepeatCount = 0;
            AsciiChar = 0;
            UnicodeChar = 0;

            CanInterruptInput = true;
            MessageReceived = false;
            MessageTimedOut = false;
            PerformanceTickCounter = null;
        }

        internal RawInputItem(IntPtr deviceHeader, ushort scanCode, WinApi.VirtualKeyCode virtualKeyCode, bool isKeyDown, bool isE0BitSet) : this()
        {
            DeviceHeader = deviceHeader;
            ScanCode = scanCode;
            VirtualKeyCode = virtualKeyCode;
            // The flags are rebuilt from the two booleans so that Update derives every other
            // property the same way as for native raw input.
            Flags = 0;
            if (!isKeyDown)
                Flags |= WinApi.RawInputScanCodeFlags.KEY_BREAK;
            if (isE0BitSet)
                Flags |= WinApi.RawInputScanCodeFlags.KEY_E0;
            TimeStamp = Environment.TickCount;            
                      
            Update();
        }

        public static bool GetNativeRawInput(IntPtr handle, out WinApi.NativeRawInput nativeRawInput)
        {
            var dwSize = Marshal.SizeOf(typeof(WinApi.NativeRawInput));

            // GetRawInputData returns -1 on error, so any other result counts as success. The
            // header size argument is the one the Win32 call expects.
            return WinApi.GetRawInputData(handle,
                                          WinApi.RawInputCommand.INPUT,
                                          out nativeRawInput,
                                          ref dwSize,
                                          Marshal.SizeOf(typeof(WinApi.RawInputHeader))) != -1;
        }
   
        public static bool GetKeyboardInput(WinApi.NativeRawInput nativeRawInput, out RawInputItem input)
        {
            input = null;
            // В Win10 почему-то к клавиатуре стало приходить сообщение как от touch панели
            if (nativeRawInput.Header.Type != WinApi.RawInputDeviceType.KEYBOARD && nativeRawInput.Header.Type != WinApi.RawInputDeviceType.HID)
                return false;

            input = new RawInputItem
            {
                DeviceHeader = nativeRawInput.Header.Device,
                ScanCode = nativeRawInput.Data.Keyboard.MakeCode,
                VirtualKeyCode = nativeRawInput.Data.Keyboard.VKey,
                Flags = nativeRawInput.Data.Keyboard.Flags,
                ExtraInfo = nativeRawInput.Data.Keyboard.ExtraInformation,
                TimeStamp = Environment.TickCount
            };

            input.Update();
            return true;
        }

        public static bool GetMouseInput(WinApi.NativeRawInput nativeRawInput, out WinApi.RawMouse rawMouse)
        {
            rawMouse = new WinApi.RawMouse();
            if (nativeRawInput.Header.Type != WinApi.RawInputDeviceType.MOUSE)
                return false;

            rawMouse = nativeRawInput.Data.Mouse;

            // Pure movement has no button flags, so it returns false even though rawMouse is
            // filled in.
            return rawMouse.ButtonFlags != 0;
        }

        private void Update()
        {
            // A clear KEY_BREAK bit means key down.
            IsKeyDown = (Flags & WinApi.RawInputScanCodeFlags.KEY_BREAK) == 0;
            IsBitE0Set = (Flags & WinApi.RawInputScanCodeFlags.KEY_E0) != 0;

            // Both Shift keys send the SHIFT code without E0, so the side comes from the scan
            // code: left Shift is 42. Other modifiers, such as Right Ctrl or Right Alt, carry E0
            // on the right-hand key.
            if (VirtualKeyCode == WinApi.VirtualKeyCode.SHIFT)
                IsLeftKey = ScanCode == 42;
            else
                IsLeftKey = !IsBitE0Set;

            // This is an exact comparison, so an ExtraInfo that has other bits set next to the
            // injected value does not count as injected.
            IsInjected = ExtraInfo == WinApi.ExtraInformation.LLKHF_INJECTED;

            // The corrected code depends on the side and E0 computed above, so it must be derived
            // after them.
            CorrectedVirtualKeyCode = Keys.GetCorrectedVirtualCode(VirtualKeyCode, IsBitE0Set, IsLeftKey);

            IsNoToggleModifier = Keys.IsNoToggleModifier(CorrectedVirtualKeyCode);
        }

        internal void UpdateStateFromDevice()
        {
            // This is a snapshot taken now, so later key events do not change what this item
            // reports. GetCanBlockInput and GetCanInterruptInput below read DeviceModifiers, so it
            // must be set before they run.
            DeviceModifiers = Device.KeyboardState.Modifiers;
            MainThreadModifiers = MainThreadKeyboardState.Instance.Modifiers;

            CanBlockInput = GetCanBlockInput();
            CanInterruptInput = GetCanInterruptInput();

            // Keys outside both the alphanumeric map and the non-character set, apart from
            // CONTROL, MENU, SHIFT, CAPITAL and PACKET, always go to manual handling.
            var isManual = !Keys.VkCodesAlphaNumericToChar.ContainsKey(VirtualKeyCode) &&
                           !Keys.VkCodesNonCharacterKeys.Contains(VirtualKeyCode) &&
                           (VirtualKeyCode != WinApi.VirtualKeyCode.CONTROL) &&
                           (VirtualKeyCode != WinApi.VirtualKeyCode.MENU) &&
                           (VirtualKeyCode != WinApi.VirtualKeyCode.SHIFT) &&
                           (VirtualKeyCode != WinApi.VirtualKeyCode.CAPITAL) &&
                           (VirtualKeyCode != WinApi.VirtualKeyCode.PACKET);

            PressedKeysCount = Device.KeyboardState.PressedKeysCount;
            // The device state must already have processed this event, or the lookup by
            // CorrectedVirtualKeyCode finds no entry. On key-up, RepeatCount keeps its earlier
            // value.
            if (IsKeyDown)
                RepeatCount = Device.KeyboardState.PressedKeys[CorrectedVirtualKeyCode];

            // A repeated alphanumeric key-down also becomes manual-only. For example, holding A
            // gives RepeatCount 2 on the first auto-repeat, so that event is manual-only.
            IsManualOnly = isManual || (Keys.VkCodesAlphaNumericToChar.ContainsKey(CorrectedVirtualKeyCode) && RepeatCount > 1);
            PressedKeysCount = Device.KeyboardState.PressedKeysCount;
        }

        internal bool IsMatchingMessage(KeyboardMessageEventArgs e)
        {
            var result = e.VirtualCode == (int)VirtualKeyCode && e.IsKeyDown == IsKeyDown;
            // PACKET messages carry a character instead of a real key, so they are matched by
            // their ASCII and Unicode values. Other keys are matched by scan code and extended
            // bit.
            if (VirtualKeyCode == WinApi.VirtualKeyCode.PACKET)
                result &= e.AsciiChar == AsciiChar && e.UnicodeChar == UnicodeChar;
            else
                result &= e.ScanCode == ScanCode && e.IsExtended == IsBitE0Set;

            return result;
        }

        internal static RawInputItem CreateFromUnicodePacket(KeyboardMessageEventArgs e)
        {
            // Packets that come from messages have no physical source, so they are tied to the
            // virtual keyboard's handle.
            return new RawInputItem(Brarovo.Input.Processors.Services.Keyboard.HardwareKeyboardDevice.VirtualKeyboard.Handle, (ushort)e.ScanCode, (WinApi.VirtualKeyCode)e.VirtualCode, e.IsKeyDown, e.IsExtended)
            {
                AsciiChar = e.AsciiChar,
                UnicodeChar = e.UnicodeChar,
            };
        }

        internal static bool IsReverse(IRawInputItem first, IRawInputItem second)
        {
            // This is true for the same physical key pressed in opposite directions, such as a
            // key-down followed by its key-up.
            return first.IsLeftKey == second.IsLeftKey &&
                   first.ScanCode == second.ScanCode &&
                   first.VirtualKeyCode == second.VirtualKeyCode &&
                   first.IsKeyDown != second.IsKeyDown;
        }

        internal bool IsMatch(RawInputItem other)
        {
            // Flags include the key-up bit, so only events in the same direction can match.
            return ScanCode == other.ScanCode &&
                   VirtualKeyCode == other.VirtualKeyCode && 
                   Flags == other.Flags;
        }

        private bool GetCanBlockInput()
        {
            // Lock keys are never blocked.
            if (VirtualKeyCode == WinApi.VirtualKeyCode.CAPITAL || VirtualKeyCode == WinApi.VirtualKeyCode.SCROLL || VirtualKeyCode == WinApi.VirtualKeyCode.NUMLOCK)
                return false;

            // The same holds for Ctrl+Alt+Del, Win keys, anything typed while Win is held, and
            // Alt+Tab, going by this device's modifiers.
            if (VirtualKeyCode == WinApi.VirtualKeyCode.DELETE && (DeviceModifiers & KeyModifiers.Control) != 0 && (DeviceModifiers & KeyModifiers.Menu) != 0)
                return false;

            if (VirtualKeyCode == WinApi.VirtualKeyCode.LWIN || VirtualKeyCode == WinApi.VirtualKeyCode.RWIN || (DeviceModifiers & KeyModifiers.Win) != 0)
                return false;

            if (VirtualKeyCode == WinApi.VirtualKeyCode.TAB && (DeviceModifiers & KeyModifiers.Menu) != 0)
                return false;

            return true;
        }

        private bool GetCanInterruptInput()
        {
            // Holding Alt on the device makes every key non-interrupting. So does a non-toggle
            // modifier key pressed while another non-toggle modifier is already held.
            if ((DeviceModifiers & KeyModifiers.Menu) != 0)
                return false;

            if (IsNoToggleModifier && (DeviceModifiers & KeyModifiers.NoToggleModifiers) != 0)
                return false;

            return true;
        }
    }
}
