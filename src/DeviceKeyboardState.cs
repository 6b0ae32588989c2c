/*
 * Tracks the keyboard state of one physical device from its own raw input events: the non-toggle
 * modifiers it holds, a press counter per key, how many ordinary keys are down, and characters
 * typed with Alt plus numpad keys. ProcessInput must run once per event, in arrival order, for the
 * counters to stay right. CopyToggleModifiersFrom replaces only the toggle bits, such as Caps
 * Lock, with the main-thread state. Reset puts the device back to the current system Caps Lock
 * state.
 */
using System.Collections.Generic;
using System.Linq;
using Brarovo.Framework.Common;
using Brarovo.Framework.Windows;

namespace Brarovo.Input.Processors.Services.Keyboard
{
    /// <summary>
    /// Состояние клавиатуры одного физического устройства
    /// </summary>
    public sealed class DeviceKeyboardState : KeyboardState
    {
        public Dictionary<WinApi.VirtualKeyCode, int> PressedKeys { get; } = new Dictionary<WinApi.VirtualKeyCode, int>();
        public int PressedKeysCount { get; private set; }
        public string AltNumpadString { get; private set; }

        public void ProcessInput(RawInputItem input)
        {
            UpdateNoToggleModifiers(input);
            if (input.IsKeyDown)
            {
                // While Alt is held, each key-down that translates adds its symbol to the string,
                // and any key that fails to translate drops the string to null. A key-down without
                // Alt also sets it to null.
                if ((Modifiers & KeyModifiers.Menu) != 0)
                {
                    char symbol;
                    AltNumpadString = MessageTranslator.TryTranslateAltNumpad(input, out symbol) ?
                        AltNumpadString + symbol :
                        null;
                }
                else
                    AltNumpadString = null;
            }


            // The counter goes up on each key-down, auto-repeats included, and drops to zero on
            // key-up. For example, holding A gives 1, 2, 3, and releasing it gives 0.
            var pressedCount = PressedKeys.GetOrAdd(input.CorrectedVirtualKeyCode, (key) => 0);
            PressedKeys[input.CorrectedVirtualKeyCode] = input.IsKeyDown ? pressedCount + 1 : 0;

            // Keys set back to zero stay in the dictionary but are not counted, and neither are
            // non-toggle modifiers or PACKET entries.
            PressedKeysCount = PressedKeys
                .Count(pair => pair.Value > 0 &&
                               !Keys.IsNoToggleModifier(pair.Key) &&
                               (pair.Key != WinApi.VirtualKeyCode.PACKET));
        }

        public void CopyToggleModifiersFrom(KeyModifiers mainThreadModifiers)
        {
            // Clear the toggle bits first so a lock that is off on the main thread is also cleared
            // here. The device's own non-toggle bits are left as they are.
            Modifiers &= ~(KeyModifiers.ToggleModifiers);
            Modifiers |= (mainThreadModifiers & KeyModifiers.ToggleModifiers);
        }

        public void Reset()
        {            
            Modifiers = ReadToggleModifiers();
            PressedKeys.Clear();
            PressedKeysCount = 0;
            AltNumpadString = string.Empty;
        }
    }
}
