/*
 * Keeps a single process-wide keyboard state for the main thread. It follows non-toggle modifiers
 * the same way the base class does, and it flips Caps Lock on each fresh press. Reset re-reads
 * Caps Lock from the system.
 */
using Brarovo.Framework.Common;
using Brarovo.Framework.Windows;

namespace Brarovo.Input.Processors.Services.Keyboard
{
    public sealed class MainThreadKeyboardState : KeyboardState
    {
        public static readonly MainThreadKeyboardState Instance = new MainThreadKeyboardState();

        /// <summary>
        /// Remembers whether Caps Lock is currently held, so auto-repeated key-downs do not toggle
        /// again.
        /// </summary>
        private bool isCapsLockDown;

        private MainThreadKeyboardState() { }

        public void Reset()
        {
            Modifiers = ReadToggleModifiers();
        }

        private void UpdateToggleModifiers(RawInputItem input)
        {
            if (input.VirtualKeyCode == WinApi.VirtualKeyCode.CAPITAL)
            {
                // Only the first down after an up flips the flag. For example, the sequence down,
                // repeat down, up toggles Caps Lock once.
                if (input.IsKeyDown && !isCapsLockDown)
                    Modifiers ^= KeyModifiers.CapsLock;
                isCapsLockDown = input.IsKeyDown;
            }
        }

        public void ProcessInput(RawInputItem input)
        {
            UpdateNoToggleModifiers(input);
            UpdateToggleModifiers(input);
        }
    }
}
