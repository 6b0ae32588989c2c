/*
 * Holds a set of modifier flags for a keyboard and updates them from raw key events. The
 * non-toggle modifiers (Alt, Shift, Ctrl and Win, per side) are set on key-down and cleared on
 * key-up. Subclasses decide how toggle modifiers are kept. ReadToggleModifiers seeds Caps Lock
 * from the system, and ModifiersToKeyboardState writes flags into a Win32-style key state array.
 */
using Brarovo.Framework.Windows;

namespace Brarovo.Input.Processors.Services.Keyboard
{
    /// <summary>
    /// Состояние клавиатуры
    /// Клавиши не включенные в состояние клавиатуры не содержатся в данном классе
    /// </summary>
    public class KeyboardState
    {
        public KeyModifiers Modifiers { get; protected set; }

        protected static KeyModifiers ReadToggleModifiers()
        {
            KeyModifiers modifiers = KeyModifiers.None;
            // In the GetKeyState result, the low bit is the toggled state of Caps Lock. Only Caps
            // Lock is read, so Num Lock and Scroll Lock always start cleared.
            var state = WinApi.GetKeyState((int)WinApi.VirtualKeyCode.CAPITAL);

            if ((state & 0x0001) == 1)
                modifiers |= KeyModifiers.CapsLock;

            return modifiers;
        }

        /// <summary>
        /// This follows the GetKeyboardState format, where 0x80 means pressed and 0x01 means
        /// toggled. The array must be long enough to be indexed by the CAPITAL, SHIFT, CONTROL and
        /// MENU codes. Only these four entries are overwritten.
        /// </summary>
        public static void ModifiersToKeyboardState(KeyModifiers modifiers, ref byte[] state)
        {
            state[(int)WinApi.VirtualKeyCode.CAPITAL] = (modifiers & KeyModifiers.CapsLock) != 0 ? (byte)0x01 : (byte)0x00;
            state[(int)WinApi.VirtualKeyCode.SHIFT] = (modifiers & KeyModifiers.Shift) != 0 ? (byte)0x80 : (byte)0x00;
            state[(int)WinApi.VirtualKeyCode.CONTROL] = (modifiers & KeyModifiers.Control) != 0 ? (byte)0x80 : (byte)0x00;
            state[(int)WinApi.VirtualKeyCode.MENU] = (modifiers & KeyModifiers.Menu) != 0 ? (byte)0x80 : (byte)0x00;
        }

        /// <summary>
        /// This matches the raw, uncorrected virtual code, so the generic SHIFT, CONTROL and MENU
        /// codes are handled here. For example, Right Ctrl arrives as CONTROL with IsLeftKey false,
        /// so RightControl is set or cleared.
        /// </summary>
        private void UpdateModifierKey(IRawInputItem input, WinApi.VirtualKeyCode vkCode, KeyModifiers left, KeyModifiers right)
        {
            if (input.VirtualKeyCode != vkCode)
                return;
            var key = input.IsLeftKey ? left : right;

            if (input.IsKeyDown)
                Modifiers |= key;
            else
                Modifiers &= ~key;
        }

        protected void UpdateNoToggleModifiers(RawInputItem input)
        {
            // Each call ignores events for other keys, so at most one of these calls changes the
            // flags for a given event.
            UpdateModifierKey(input, WinApi.VirtualKeyCode.MENU, KeyModifiers.LeftMenu, KeyModifiers.RightMenu);
            UpdateModifierKey(input, WinApi.VirtualKeyCode.SHIFT, KeyModifiers.LeftShift, KeyModifiers.RightShift);
            UpdateModifierKey(input, WinApi.VirtualKeyCode.CONTROL, KeyModifiers.LeftControl, KeyModifiers.RightControl);
            // The Windows keys have separate virtual codes for each side and both carry E0, so
            // each call passes its own side for both.
            UpdateModifierKey(input, WinApi.VirtualKeyCode.LWIN, KeyModifiers.LeftWin, KeyModifiers.LeftWin);
            UpdateModifierKey(input, WinApi.VirtualKeyCode.RWIN, KeyModifiers.RightWin, KeyModifiers.RightWin);
        }

        public void ResetShiftModifier()
        {
            // Both sides are cleared together, whatever physical Shift keys are still held.
            Modifiers &= ~(KeyModifiers.LeftShift | KeyModifiers.RightShift);
        }
    }
}
