using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Brarovo.Framework.Common.CardProcessor;
using Brarovo.Framework.Windows;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.Input.Processors.Services.Keyboard
{
    /// <summary>
    /// One physical keyboard-like device (keyboard, card reader, barcode scanner) of the raw input device list.
    /// </summary>
    public sealed class HardwareKeyboardDevice : IHardwareKeyboardDevice
    {
        public enum ConnectionPortType
        {
            Ps2,
            Hid,
            Digitizer,
            RemoteTerminal,
            Unknown,
            Virtual
        }

        /// <summary>
        /// Path fragment of the remote desktop session's keyboard.
        /// </summary>
        private const string RemoteKeyboardPathPart = "RDP_KBD";

        /// <summary>
        /// Only the last two received inputs are read (the current one and the one before it).
        /// </summary>
        private const int ReceivedInputsCapacity = 2;

        /// <summary>
        /// The device of injected and Unicode-packet input.
        /// </summary>
        public static readonly HardwareKeyboardDevice VirtualKeyboard =
            new HardwareKeyboardDevice(IntPtr.Zero, "Virtual", InputProcessorsLocalResources.VirtualKeyboardName, ConnectionPortType.Virtual);

        private readonly List<RawInputItem> receivedInputs = new List<RawInputItem>();

        private HardwareKeyboardDevice(IntPtr handle, string hardwareId, string deviceDescription, ConnectionPortType connectionPort)
        {
            Handle = handle;
            HardwareId = hardwareId;
            DeviceDescription = deviceDescription;
            ConnectionPort = connectionPort;
            ConnectedDevices = new List<KeyboardReaderDevice>();
            KeyboardState.Reset();
        }

        public IntPtr Handle { get; }
        public bool IsVirtual => ConnectionPort == ConnectionPortType.Virtual;
        public string HardwareId { get; }
        /// <summary>
        /// The hardware id that a configured reader had before the device came back under a new instance path.
        /// </summary>
        public string OldHardwareId { get; set; }
        public string DeviceDescription { get; }
        public ConnectionPortType ConnectionPort { get; }

        public List<KeyboardReaderDevice> ConnectedDevices { get; set; }
        public bool IsReadersAll { get; set; }
        public bool IsKeyboardsAll { get; set; }

        public DeviceKeyboardState KeyboardState { get; } = new DeviceKeyboardState();
        public IReadOnlyList<RawInputItem> ReceivedInputs => receivedInputs;
        public RawInputItem PriorInput { get; set; }
        public Queue<RawInputItem> HoldBuffer { get; } = new Queue<RawInputItem>();
        public List<RawInputItem> HoldBufferCached { get; set; } = new List<RawInputItem>();
        public object ExclusiveAccessObject { get; set; }

        public int PerformanceTickCounter { get; set; }
        public bool CardRollInProgress { get; set; }
        public int CardRolledTimeout { get; set; }
        public int ManualOrErrorTimeout { get; set; }
        public int CharCount { get; set; }
        public Stopwatch ManualInputElasped { get; } = new Stopwatch();

        public static List<WinApi.RawInputDeviceList> EnumerateDeviceHandles()
        {
            var size = (uint) Marshal.SizeOf(typeof(WinApi.RawInputDeviceList));
            WinApi.RawInputDeviceList[] list;
            uint count = 0;
            // The list can grow between the two calls; then the second call fails and is repeated.
            do
            {
                WinApi.GetRawInputDeviceList(null, ref count, size);
                list = new WinApi.RawInputDeviceList[count];
            }
            while (WinApi.GetRawInputDeviceList(list, ref count, size) < 0);

            return list.Where(item => item.Type == WinApi.RawInputDeviceType.KEYBOARD).ToList();
        }

        public static HardwareKeyboardDevice FromHandle(IntPtr handle)
        {
            uint size = 0;
            WinApi.GetRawInputDeviceInfo(handle, WinApi.RIDI_DEVICENAME, null, ref size);
            var name = new StringBuilder((int) size);
            WinApi.GetRawInputDeviceInfo(handle, WinApi.RIDI_DEVICENAME, name, ref size);
            var devicePath = name.ToString();

            ConnectionPortType connectionPort;
            if (HidDeviceParser.TryParsePs2(devicePath))
                connectionPort = ConnectionPortType.Ps2;
            else if (HidDeviceParser.TryParseDigitizer(devicePath))
                connectionPort = ConnectionPortType.Digitizer;
            else if (HidDeviceParser.TryParseHid(devicePath, out _, out _))
                connectionPort = ConnectionPortType.Hid;
            else if (devicePath.IndexOf(RemoteKeyboardPathPart, StringComparison.InvariantCultureIgnoreCase) >= 0)
                connectionPort = ConnectionPortType.RemoteTerminal;
            else
                connectionPort = ConnectionPortType.Unknown;

            return new HardwareKeyboardDevice(handle, devicePath,
                HidDeviceParser.ReadDeviceDescriptionOrDefault(devicePath, devicePath), connectionPort);
        }

        public bool IsConnectedTo(string deviceId)
        {
            return HardwareId == deviceId || (OldHardwareId != null && OldHardwareId == deviceId);
        }

        /// <summary>
        /// The same vendor and product ids: the same kind of HID device, maybe under another instance path.
        /// </summary>
        public bool IsTheSameHidDevice(string deviceId)
        {
            return deviceId != null &&
                   HidDeviceParser.TryParseHid(HardwareId, out var vendorId, out var productId) &&
                   HidDeviceParser.TryParseHid(deviceId, out var otherVendorId, out var otherProductId) &&
                   vendorId == otherVendorId && productId == otherProductId;
        }

        public void UpdateKeyboardState(RawInputItem input)
        {
            KeyboardState.ProcessInput(input);
            receivedInputs.Add(input);
            if (receivedInputs.Count > ReceivedInputsCapacity)
                receivedInputs.RemoveAt(0);
        }

        /// <summary>
        /// While another object has exclusive access, the buffer is not shown to the sender.
        /// </summary>
        public bool HasAccess(object sender)
        {
            return ExclusiveAccessObject == null || ExclusiveAccessObject == sender;
        }

        public IReadOnlyList<IRawInputItem> GetHoldBuffer(object sender)
        {
            return HasAccess(sender) ? HoldBuffer.ToList() : new List<RawInputItem>();
        }
    }
}
