// Stand-in for user32 and the keyboard hardware (Windows cannot run here; not served by any registry).
// It keeps simulated keyboards (device path, handle) for the raw input device list, the raw input records
// behind HRAWINPUT handles, one keyboard state and a US layout. A simulated device types text as key down/up
// pairs: WM_INPUT to the window that RegisterRawInputDevices named and WM_KEYDOWN/WM_KEYUP to the focused
// window, posted through Mono's own message queue (System.Windows.Forms.XplatUI, reached by reflection),
// so that Windows Forms runs the message filters and window procedures for real.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Brarovo.Framework.Windows
{
    public static partial class WinApi
    {
        public const int SM_REMOTESESSION = 0x1000;
        public const uint RIDI_DEVICENAME = 0x20000007;

        private const int WM_INPUT = 0xFF, WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_TIMER = 0x113, WM_DEVICECHANGE = 0x219;
        private const ushort RI_MOUSE_LEFT_BUTTON_DOWN = 1, RI_MOUSE_LEFT_BUTTON_UP = 2;

        public static class ExtraInformation
        {
            public const uint LLKHF_INJECTED = 0x10;
        }

        public enum RawInputDeviceType : uint { MOUSE = 0, KEYBOARD = 1, HID = 2 }

        public enum RawInputCommand : uint { INPUT = 0x10000003, HEADER = 0x10000005 }

        public enum HidUsage : ushort { GenericDesktopMouse = 2, GenericDesktopKeyboard = 6 }

        [Flags]
        public enum RawInputDeviceFlags : uint { None = 0, InputSink = 0x100 }

        [Flags]
        public enum RawInputScanCodeFlags : ushort { KEY_MAKE = 0, KEY_BREAK = 1, KEY_E0 = 2, KEY_E1 = 4 }

        [StructLayout(LayoutKind.Sequential)]
        public struct RawInputDevice
        {
            public ushort UsagePage;
            public HidUsage Usage;
            public RawInputDeviceFlags Flags;
            public IntPtr Target;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RawInputDeviceList
        {
            public IntPtr HeaderPtr;
            public RawInputDeviceType Type;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RawInputHeader
        {
            public RawInputDeviceType Type;
            public int Size;
            public IntPtr Device;
            public IntPtr WParam;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RawMouse
        {
            public ushort Flags;
            public ushort ButtonFlags;
            public ushort ButtonData;
            public uint RawButtons;
            public int LastX;
            public int LastY;
            public uint ExtraInformation;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RawKeyboard
        {
            public ushort MakeCode;
            public RawInputScanCodeFlags Flags;
            public ushort Reserved;
            public VirtualKeyCode VKey;
            public uint Message;
            public uint ExtraInformation;
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct RawInputData
        {
            [FieldOffset(0)] public RawMouse Mouse;
            [FieldOffset(0)] public RawKeyboard Keyboard;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NativeRawInput
        {
            public RawInputHeader Header;
            public RawInputData Data;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct KeyboardInput
        {
            public VirtualKeyCode VirtualCode;
            public ushort ScanCode;
            public uint Flags;
            public uint Time;
            public IntPtr ExtraInfo;
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct InputUnion
        {
            [FieldOffset(0)] public KeyboardInput KeyboardInput;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SendInputStruct
        {
            public uint Type;
            public InputUnion InputUnion;
        }

        private sealed class SimulatedDevice
        {
            public string Name;
            public string Path;
            public IntPtr Handle;
        }

        private static readonly object Gate = new object();
        private static readonly List<SimulatedDevice> Devices = new List<SimulatedDevice>();
        private static readonly Dictionary<IntPtr, NativeRawInput> Records = new Dictionary<IntPtr, NativeRawInput>();
        private static readonly Dictionary<IntPtr, System.Threading.Timer> Timers = new Dictionary<IntPtr, System.Threading.Timer>();
        private static readonly byte[] KeyState = new byte[256];
        private static readonly IntPtr MouseHandle = new IntPtr(0x7F00);
        private static int nextDeviceHandle = 0x1000;
        private static int nextRecordHandle = 1;
        private static IntPtr keyboardTarget, mouseTarget;

        // US layout: virtual key, scan code, character without and with Shift.
        private static readonly List<Tuple<VirtualKeyCode, ushort, char, char>> Layout = BuildLayout();

        private static List<Tuple<VirtualKeyCode, ushort, char, char>> BuildLayout()
        {
            var layout = new List<Tuple<VirtualKeyCode, ushort, char, char>>();
            void Add(VirtualKeyCode vk, int scan, char normal, char shifted) =>
                layout.Add(Tuple.Create(vk, (ushort)scan, normal, shifted));
            void Row(string keys, int firstScan)
            {
                for (var i = 0; i < keys.Length; i++)
                    Add((VirtualKeyCode)((int)VirtualKeyCode.KEY_A + keys[i] - 'a'), firstScan + i, keys[i], char.ToUpperInvariant(keys[i]));
            }
            Row("qwertyuiop", 16);
            Row("asdfghjkl", 30);
            Row("zxcvbnm", 44);
            const string shiftedDigits = ")!@#$%^&*(";
            for (var d = 0; d < 10; d++)
                Add((VirtualKeyCode)((int)VirtualKeyCode.KEY_0 + d), d == 0 ? 11 : d + 1, (char)('0' + d), shiftedDigits[d]);
            var numpadScans = new[] { 82, 79, 80, 81, 75, 76, 77, 71, 72, 73 };
            for (var d = 0; d < 10; d++)
                Add((VirtualKeyCode)((int)VirtualKeyCode.NUMPAD0 + d), numpadScans[d], (char)('0' + d), (char)('0' + d));
            Add(VirtualKeyCode.OEM_MINUS, 12, '-', '_');
            Add(VirtualKeyCode.OEM_PLUS, 13, '=', '+');
            Add(VirtualKeyCode.OEM_4, 26, '[', '{');
            Add(VirtualKeyCode.OEM_6, 27, ']', '}');
            Add(VirtualKeyCode.OEM_1, 39, ';', ':');
            Add(VirtualKeyCode.OEM_7, 40, '\'', '"');
            Add(VirtualKeyCode.OEM_3, 41, '`', '~');
            Add(VirtualKeyCode.OEM_5, 43, '\\', '|');
            Add(VirtualKeyCode.OEM_COMMA, 51, ',', '<');
            Add(VirtualKeyCode.OEM_PERIOD, 52, '.', '>');
            Add(VirtualKeyCode.OEM_2, 53, '/', '?');
            Add(VirtualKeyCode.SPACE, 57, ' ', ' ');
            Add(VirtualKeyCode.RETURN, 28, '\r', '\r');
            Add(VirtualKeyCode.TAB, 15, '\t', '\t');
            Add(VirtualKeyCode.BACK, 14, '\b', '\b');
            Add(VirtualKeyCode.ESCAPE, 1, '\x1b', '\x1b');
            Add(VirtualKeyCode.SHIFT, 42, '\0', '\0');
            Add(VirtualKeyCode.CONTROL, 29, '\0', '\0');
            Add(VirtualKeyCode.MENU, 56, '\0', '\0');
            Add(VirtualKeyCode.CAPITAL, 58, '\0', '\0');
            return layout;
        }

        #region Simulated hardware

        /// <summary>Plugs in a simulated keyboard-like device: its DeviceDesc goes to the registry, and WM_DEVICECHANGE is sent.</summary>
        public static IntPtr PlugDevice(string name, string devicePath)
        {
            var segments = devicePath.Length > 4 ? devicePath.Substring(4).Split('#') : new string[0];
            if (segments.Length >= 3)
            {
                using (var key = Registry.LocalMachine.CreateSubKey(
                    "System\\CurrentControlSet\\Enum\\" + segments[0] + "\\" + segments[1] + "\\" + segments[2]))
                    key.SetValue("DeviceDesc", "@keyboard.inf,%keyboard%;" + name);
            }

            var device = new SimulatedDevice { Name = name, Path = devicePath, Handle = new IntPtr(Interlocked.Increment(ref nextDeviceHandle)) };
            lock (Gate)
                Devices.Add(device);
            Post(keyboardTarget, WM_DEVICECHANGE, new IntPtr(7), IntPtr.Zero);
            return device.Handle;
        }

        /// <summary>Unplugs a simulated device and sends WM_DEVICECHANGE.</summary>
        public static void UnplugDevice(string name)
        {
            lock (Gate)
                Devices.RemoveAll(device => device.Name == name);
            Post(keyboardTarget, WM_DEVICECHANGE, new IntPtr(7), IntPtr.Zero);
        }

        /// <summary>
        /// The device types the text under a US layout, each key as a down/up pair, each key event keyIntervalMs after
        /// the last: a few ms for a reader, a hundred and more for a person. "{NAME}" presses and releases the key of that
        /// VirtualKeyCode name alone.
        /// </summary>
        public static Task TypeText(string name, string text, int keyIntervalMs)
        {
            IntPtr handle;
            lock (Gate)
                handle = Devices.First(device => device.Name == name).Handle;

            return Task.Run(() =>
            {
                void Key(Tuple<VirtualKeyCode, ushort, char, char> key, bool isKeyDown)
                {
                    Press(handle, key, isKeyDown, 0);
                    Thread.Sleep(keyIntervalMs);
                }

                for (var i = 0; i < text.Length; i++)
                {
                    var close = text[i] == '{' ? text.IndexOf('}', i) : -1;
                    if (close > i)
                    {
                        var key = Layout.First(k => k.Item1 == (VirtualKeyCode)Enum.Parse(typeof(VirtualKeyCode), text.Substring(i + 1, close - i - 1)));
                        Key(key, true);
                        Key(key, false);
                        i = close;
                    }
                    else
                    {
                        var key = Layout.FirstOrDefault(k => k.Item3 == text[i]);
                        var shift = Layout.First(k => k.Item1 == VirtualKeyCode.SHIFT);
                        var shifted = key == null;
                        key = key ?? Layout.First(k => k.Item4 == text[i]);
                        if (shifted)
                            Key(shift, true);
                        Key(key, true);
                        Key(key, false);
                        if (shifted)
                            Key(shift, false);
                    }
                }
            });
        }

        /// <summary>A left click of the mouse: two raw mouse records.</summary>
        public static void ClickMouse()
        {
            foreach (var buttonFlags in new[] { RI_MOUSE_LEFT_BUTTON_DOWN, RI_MOUSE_LEFT_BUTTON_UP })
            {
                var record = new NativeRawInput { Header = { Type = RawInputDeviceType.MOUSE, Device = MouseHandle } };
                record.Data.Mouse.ButtonFlags = buttonFlags;
                Post(mouseTarget, WM_INPUT, IntPtr.Zero, AddRecord(record));
            }
        }

        // A device sends its next key only once the window has read the record of this one, so that its records
        // arrive in the order typed (Mono's queue can hand posted messages on late while the first ones are compiled).
        private static void Press(IntPtr device, Tuple<VirtualKeyCode, ushort, char, char> key, bool isKeyDown, uint extraInfo)
        {
            var record = SendKey(device, key.Item1, key.Item2, isKeyDown, false, extraInfo);
            SpinWait.SpinUntil(() => { lock (Gate) return !Records.ContainsKey(record); }, 1000);
        }

        private static IntPtr SendKey(IntPtr device, VirtualKeyCode vk, ushort scanCode, bool isKeyDown, bool isExtended, uint extraInfo)
        {
            var record = new NativeRawInput { Header = { Type = RawInputDeviceType.KEYBOARD, Device = device } };
            record.Data.Keyboard.MakeCode = scanCode;
            record.Data.Keyboard.VKey = vk;
            record.Data.Keyboard.ExtraInformation = extraInfo;
            record.Data.Keyboard.Message = (uint)(isKeyDown ? WM_KEYDOWN : WM_KEYUP);
            record.Data.Keyboard.Flags = (isKeyDown ? RawInputScanCodeFlags.KEY_MAKE : RawInputScanCodeFlags.KEY_BREAK) |
                                         (isExtended ? RawInputScanCodeFlags.KEY_E0 : RawInputScanCodeFlags.KEY_MAKE);
            lock (Gate)
            {
                if (vk == VirtualKeyCode.CAPITAL && isKeyDown)
                    KeyState[(int)vk] ^= 0x01;
                KeyState[(int)vk] = (byte)((KeyState[(int)vk] & 0x01) | (isKeyDown ? 0x80 : 0));
            }

            var handle = AddRecord(record);
            Post(keyboardTarget, WM_INPUT, IntPtr.Zero, handle);
            var lParam = 1L | ((long)(scanCode & 0xff) << 16) | (isExtended ? 1L << 24 : 0) | (isKeyDown ? 0 : 0xC0000000L);
            Post(GetFocus(), isKeyDown ? WM_KEYDOWN : WM_KEYUP, new IntPtr((int)vk), new IntPtr(lParam));
            return handle;
        }

        private static IntPtr AddRecord(NativeRawInput record)
        {
            lock (Gate)
            {
                var handle = new IntPtr(nextRecordHandle++);
                Records[handle] = record;
                return handle;
            }
        }

        #endregion

        #region Mono message queue

        private static readonly Type XplatUi = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI");
        private static readonly MethodInfo XplatUiPostMessage = XplatUi.GetMethod("PostMessage", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
            null, new[] { typeof(IntPtr), typeof(Control).Assembly.GetType("System.Windows.Forms.Msg"), typeof(IntPtr), typeof(IntPtr) }, null);

        private static void Post(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            if (hwnd == IntPtr.Zero)
                return;
            var message = Enum.ToObject(XplatUiPostMessage.GetParameters()[1].ParameterType, msg);
            XplatUiPostMessage.Invoke(null, new object[] { hwnd, message, wParam, lParam });
        }

        // Windows' TranslateMessage makes WM_CHAR under the thread's keyboard state, which the key messages keep;
        // Mono's uses its own X11 key state table, so the filter keeps that table in step with the posted key messages.
        private sealed class KeyStateFilter : IMessageFilter
        {
            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg != WM_KEYDOWN && m.Msg != WM_KEYUP)
                    return false;
                var keyboard = XplatUi.Assembly.GetType("System.Windows.Forms.XplatUIX11").GetField("Keyboard", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                var table = (byte[])keyboard.GetType().GetField("key_state_table", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(keyboard);
                table[m.WParam.ToInt32() & 0xff] = (byte)(m.Msg == WM_KEYDOWN ? 0x80 : 0);
                return false;
            }
        }

        #endregion

        #region user32

        public static IntPtr GetFocus()
        {
            return (IntPtr)XplatUi.GetMethod("GetFocus", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
        }

        public static bool RegisterRawInputDevices(RawInputDevice[] devices, uint numDevices, uint size)
        {
            if (keyboardTarget == IntPtr.Zero)
                Application.AddMessageFilter(new KeyStateFilter());
            foreach (var device in devices.Take((int)numDevices))
            {
                if (device.Usage == HidUsage.GenericDesktopKeyboard)
                    keyboardTarget = device.Target;
                else if (device.Usage == HidUsage.GenericDesktopMouse)
                    mouseTarget = device.Target;
            }
            return true;
        }

        public static int GetRawInputData(IntPtr hRawInput, RawInputCommand command, out NativeRawInput data, ref int size, int headerSize)
        {
            lock (Gate)
            {
                if (!Records.TryGetValue(hRawInput, out data))
                    return -1;
                Records.Remove(hRawInput);
            }
            return command == RawInputCommand.HEADER ? headerSize : size;
        }

        public static int GetRawInputDeviceList(RawInputDeviceList[] list, ref uint numDevices, uint size)
        {
            lock (Gate)
            {
                if (list == null || list.Length < Devices.Count)
                {
                    numDevices = (uint)Devices.Count;
                    return list == null ? 0 : -1;
                }
                for (var i = 0; i < Devices.Count; i++)
                    list[i] = new RawInputDeviceList { HeaderPtr = Devices[i].Handle, Type = RawInputDeviceType.KEYBOARD };
                return Devices.Count;
            }
        }

        public static int GetRawInputDeviceInfo(IntPtr device, uint command, StringBuilder data, ref uint size)
        {
            lock (Gate)
            {
                var found = Devices.FirstOrDefault(d => d.Handle == device);
                if (found == null || command != RIDI_DEVICENAME)
                    return -1;
                data?.Clear().Append(found.Path);
                size = (uint)found.Path.Length + 1;
                return data == null ? 0 : found.Path.Length;
            }
        }

        public static uint SendInput(uint numInputs, SendInputStruct[] inputs, int size)
        {
            foreach (var input in inputs.Take((int)numInputs))
            {
                var keyboard = input.InputUnion.KeyboardInput;
                var isUnicode = (keyboard.Flags & 4) != 0;
                SendKey(IntPtr.Zero, isUnicode ? VirtualKeyCode.PACKET : keyboard.VirtualCode, keyboard.ScanCode,
                    (keyboard.Flags & 2) == 0, (keyboard.Flags & 1) != 0, (uint)keyboard.ExtraInfo.ToInt64());
            }
            return numInputs;
        }

        public static short GetKeyState(int virtualKey)
        {
            lock (Gate)
                return (short)((KeyState[virtualKey] & 0x80) != 0 ? 0xFF80 | (KeyState[virtualKey] & 1) : KeyState[virtualKey] & 1);
        }

        public static bool GetKeyboardState(byte[] keyState)
        {
            lock (Gate)
                Array.Copy(KeyState, keyState, KeyState.Length);
            return true;
        }

        public static bool SetKeyboardState(byte[] keyState)
        {
            lock (Gate)
                Array.Copy(keyState, KeyState, KeyState.Length);
            return true;
        }

        /// <summary>A local session: every metric, SM_REMOTESESSION included, answers 0.</summary>
        public static int GetSystemMetrics(int index)
        {
            return 0;
        }

        public static IntPtr SetTimer(IntPtr hwnd, IntPtr id, int elapse, IntPtr timerProc)
        {
            lock (Gate)
            {
                KillTimer(hwnd, id);
                Timers[hwnd] = new System.Threading.Timer(_ => Post(hwnd, WM_TIMER, id, IntPtr.Zero), null, elapse, elapse);
            }
            return new IntPtr(1);
        }

        public static bool KillTimer(IntPtr hwnd, IntPtr id)
        {
            lock (Gate)
            {
                if (!Timers.TryGetValue(hwnd, out var timer))
                    return false;
                timer.Dispose();
                return Timers.Remove(hwnd);
            }
        }

        public static int ToAscii(uint virtualKey, uint scanCode, byte[] keyState, StringBuilder result, uint flags)
        {
            var c = Translate(virtualKey, keyState);
            if (c == '\0' || c > 0x7f)
                return 0;
            result.Clear().Append(c);
            return 1;
        }

        public static int ToUnicode(uint virtualKey, uint scanCode, byte[] keyState, StringBuilder result, int bufferSize, uint flags)
        {
            return ToUnicodeEx(virtualKey, scanCode, keyState, result, bufferSize, flags, IntPtr.Zero);
        }

        /// <summary>The US layout is the only one here, so every layout handle translates with it.</summary>
        public static int ToUnicodeEx(uint virtualKey, uint scanCode, byte[] keyState, StringBuilder result, int bufferSize, uint flags, IntPtr layout)
        {
            var c = Translate(virtualKey, keyState);
            if (c == '\0')
                return 0;
            result.Clear().Append(c);
            return 1;
        }

        /// <summary>The character of a key under the US layout and the given state (Shift, Caps Lock, Ctrl).</summary>
        private static char Translate(uint virtualKey, byte[] keyState)
        {
            var key = Layout.FirstOrDefault(k => (uint)k.Item1 == virtualKey);
            if (key == null)
                return '\0';
            var isLetter = char.IsLetter(key.Item3);
            if ((keyState[(int)VirtualKeyCode.CONTROL] & 0x80) != 0)
                return isLetter ? (char)(key.Item3 - 'a' + 1) : '\0';
            var shift = (keyState[(int)VirtualKeyCode.SHIFT] & 0x80) != 0;
            if (isLetter && (keyState[(int)VirtualKeyCode.CAPITAL] & 0x01) != 0)
                shift = !shift;
            return shift ? key.Item4 : key.Item3;
        }

        #endregion
    }
}
