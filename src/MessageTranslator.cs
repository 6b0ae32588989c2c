using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brarovo.Framework.Windows;

namespace Brarovo.Input.Processors.Services.Keyboard
{
    internal static class MessageTranslator
    {
        /// <summary>
        /// The fixed default layout (US English) that sandbox translation uses, whatever layout is active.
        /// </summary>
        private static readonly IntPtr DefaultLayout = new IntPtr(0x04090409);

        /// <summary>
        /// Scan codes of the numpad digit keys; Alt+numpad sends these whatever the Num Lock state.
        /// </summary>
        private static readonly Dictionary<ushort, char> NumpadScanCodes = new Dictionary<ushort, char>
        {
            { 82, '0' }, { 79, '1' }, { 80, '2' }, { 81, '3' }, { 75, '4' },
            { 76, '5' }, { 77, '6' }, { 71, '7' }, { 72, '8' }, { 73, '9' }
        };

        /// <summary>
        /// The character of a key press under the device's own modifiers. Key releases give no character.
        /// </summary>
        public static char Translate(RawInputItem input, KeyboardState keyboardState)
        {
            if (!input.IsKeyDown)
                return '\0';
            if (input.VirtualKeyCode == WinApi.VirtualKeyCode.PACKET)
                return (char) input.UnicodeChar;

            var state = new byte[256];
            KeyboardState.ModifiersToKeyboardState(keyboardState.Modifiers, ref state);
            var sb = new StringBuilder(256);
            return WinApi.ToUnicode((uint) input.VirtualKeyCode, input.ScanCode, state, sb, sb.Capacity, 0) > 0 ? sb[0] : '\0';
        }

        public static bool TryTranslateAltNumpad(RawInputItem input, out char symbol)
        {
            symbol = '\0';
            return !input.IsBitE0Set && NumpadScanCodes.TryGetValue(input.ScanCode, out symbol);
        }

        /// <summary>
        /// The text of the track's key presses under the default layout, with each key's device modifiers.
        /// </summary>
        public static string TranslateInSandbox(IEnumerable<RawInputItem> track)
        {
            var sb = new StringBuilder();
            foreach (var input in track.Where(item => item.IsKeyDown))
            {
                var state = new byte[256];
                KeyboardState.ModifiersToKeyboardState(input.DeviceModifiers, ref state);
                var symbol = new StringBuilder(256);
                if (WinApi.ToUnicodeEx((uint) input.VirtualKeyCode, input.ScanCode, state, symbol, symbol.Capacity, 0, DefaultLayout) > 0)
                    sb.Append(symbol[0]);
            }
            return sb.ToString();
        }
    }
}
