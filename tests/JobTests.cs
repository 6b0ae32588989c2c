using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Brarovo.Framework.Common.CardProcessor;
using Brarovo.Framework.Windows;
using Brarovo.Front.Localization.Resources;
using Brarovo.Input.Processors.Services.Keyboard;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The jobs as the front end runs them: a form with a focused text box on a UI thread, the service configured there
/// with a reader file, the driver on top, and simulated devices typing through the WinApi stand-in.
/// </summary>
public class JobTests
{
    private const string HidPath = @"\\?\HID#VID_{0}&PID_{1}#7&2a3b&0&0000#{{884b96c3-56ef-11d1-bc8c-00a0c91405dd}}";
    private static readonly List<string> Events = new List<string>();
    private static Form form;
    private static TextBox textBox;
    private static ReaderDevicesConfig config;

    public JobTests()
    {
        lock (Events)
        {
            if (form == null)
                Start();
            Events.Clear();
        }
        On(() => textBox.Clear());
    }

    private static KeyboardInputService Service => KeyboardInputService.Instance;

    private static void Start()
    {
        var shown = new ManualResetEventSlim();
        new Thread(() =>
        {
            form = new Form();
            textBox = new TextBox { Multiline = true, Dock = DockStyle.Fill };
            form.Controls.Add(textBox);
            form.Shown += (s, e) =>
            {
                textBox.Focus();
                config = new ReaderDevicesConfig { FileName = Path.GetTempFileName() };
                config.Save();
                Service.Configurate(config, blockOnHold: true);
                Service.KeyPressed += (o, a) => Add("KeyPressed " + (a.Value.IsKeyDown ? "down " : "up ") + a.Value.VirtualKeyCode);
                Service.ReaderDeviceFound += (o, a) => Add("ReaderDeviceFound " + a.Value.Name + " " + a.Value.Type);
                Service.HardwareDevicesChanged += (o, a) => Add("HardwareDevicesChanged");
                var driver = KeyboardDriver.Instance;
                driver.CardRolling += (o, a) => Add("CardRolling");
                driver.CardRollSucceeded += (o, a) => Add("CardRollSucceeded " + a.Value.Track2 + " " + a.Value.ReaderDevice.Name);
                driver.CardRollFailed += (o, a) => Add("CardRollFailed " + a.Message);
                shown.Set();
            };
            Application.Run(form);
        }) { IsBackground = true }.Start();
        shown.Wait();
    }

    private static void Add(string line)
    {
        lock (Events)
            Events.Add(line);
    }

    private static void On(Action action) => form.Invoke(action);

    private static string Text()
    {
        var text = string.Empty;
        On(() => text = textBox.Text);
        return text;
    }

    private static bool WaitFor(string line, int milliseconds = 3000) =>
        SpinWait.SpinUntil(() => { lock (Events) return Events.Contains(line); }, milliseconds);

    private static string Plug(string name, string vendorId, string productId)
    {
        var path = string.Format(HidPath, vendorId, productId);
        WinApi.PlugDevice(name, path);
        Assert.True(WaitFor("HardwareDevicesChanged"));
        return path;
    }

    private static KeyboardReaderDevice AddReader(string name, string path, ReaderDeviceType type, Action<KeyboardReaderDevice> setup = null)
    {
        var reader = new KeyboardReaderDevice { Id = Guid.NewGuid(), Name = name, DeviceId = path, Type = type,
            SetupMethod = ReaderDeviceSetupMethod.Simple, IntercharacterTimeout = 200 };
        setup?.Invoke(reader);
        On(() =>
        {
            config.KeyboardDevices.Add(reader);
            Service.Configurate(config, blockOnHold: true);
        });
        return reader;
    }

    private static List<string> Found()
    {
        lock (Events)
            return Events.Where(e => e.StartsWith("ReaderDeviceFound")).ToList();
    }

    private static void Swipe(string name, string text) => WinApi.TypeText(name, text, 3).Wait();

    private static void SetMode(ReaderDeviceSearchMode mode) => On(() => KeyboardDriver.Instance.SearchMode = mode);

    [Fact]
    public void ReaderWhoseFilterDoesNotParseIsDroppedAndTheRestKept()
    {
        var path = string.Format(HidPath, "0101", "0001");
        AddReader("bad regex", path, ReaderDeviceType.Msr, r => { r.SetupMethod = ReaderDeviceSetupMethod.Regex; r.Regex = "(unclosed"; });
        AddReader("good mask", path, ReaderDeviceType.Msr, r => { r.SetupMethod = ReaderDeviceSetupMethod.Mask; r.Mask = ";{*}?"; });

        var names = Service.ReaderDevicesConfig.KeyboardDevices.Select(reader => reader.Name).ToList();
        Assert.Contains("good mask", names);
        Assert.DoesNotContain("bad regex", names);
    }

    [Fact]
    public void PlugAndUnplugRaiseDevicesChangedAndTheListGivesPortAndRegistryDescription()
    {
        var path = Plug("listed", "0202", "0001");

        var device = Service.EnumerateHardwareKeyboardDevices().Single(item => item.HardwareId == path);
        Assert.Equal(HardwareKeyboardDevice.ConnectionPortType.Hid, device.ConnectionPort);
        Assert.Equal("listed", device.DeviceDescription);

        Events.Clear();
        WinApi.UnplugDevice("listed");
        Assert.True(WaitFor("HardwareDevicesChanged"));
        Assert.DoesNotContain(Service.EnumerateHardwareKeyboardDevices(), item => item.HardwareId == path);
    }

    [Fact]
    public void SwipeOnConfiguredMsrGivesTheTrackAndNothingReachesTheApplication()
    {
        var path = Plug("msr3", "0303", "0001");
        AddReader("msr3", path, ReaderDeviceType.Msr, r => { r.SetupMethod = ReaderDeviceSetupMethod.Regex; r.Regex = @";(?<track>\d+=\d+)\?"; });

        Swipe("msr3", ";1234567890123456=2512?");

        Assert.True(WaitFor("CardRollSucceeded 1234567890123456=2512 msr3"));
        Assert.Equal("CardRolling", Events.First(e => e.StartsWith("Card")));
        Thread.Sleep(300);
        Assert.Equal(string.Empty, Text());

        // The raw data is converted as the winning reader says, not as a later reader of the device does.
        path = Plug("msr3b", "0303", "0002");
        AddReader("upper", path, ReaderDeviceType.Msr, r => { r.SetupMethod = ReaderDeviceSetupMethod.Regex; r.Regex = @";(?<track>\w+)\?"; r.CaseConversion = ReaderDeviceCaseConversion.Upper; });
        AddReader("lower", path, ReaderDeviceType.Barcode, r => { r.Prefix = "%"; r.CaseConversion = ReaderDeviceCaseConversion.Lower; });
        string rawData = null;
        KeyboardDriver.Instance.CardRollSucceeded += (o, a) => rawData = a.Value.RawData;
        Swipe("msr3b", ";abc123?");
        Assert.True(WaitFor("CardRollSucceeded ABC123 upper"));
        Assert.Equal(";ABC123?", rawData);
    }

    [Fact]
    public void ScanOnConfiguredBarcodeScannerGivesTheCode()
    {
        var path = Plug("scan4", "0404", "0001");
        AddReader("scan4", path, ReaderDeviceType.Barcode);

        Swipe("scan4", "4006381333931");

        Assert.True(WaitFor("CardRollSucceeded 4006381333931 scan4"));
    }

    [Fact]
    public void SwipeFromUnknownDeviceCreatesTheRecommendedReaderAndSavesIt()
    {
        Plug("unknown5", "0505", "0001");
        Plug("unknown5b", "0505", "0002");

        Swipe("unknown5", ";5555555555=2512?");
        Assert.True(SpinWait.SpinUntil(() => Found().Count == 1, 3000));
        Swipe("unknown5b", "4006381333931");
        Assert.True(SpinWait.SpinUntil(() => Found().Count == 2, 3000));
        Plug("unknown5c", "0505", "0003");
        Swipe("unknown5c", ";5555555555=2512?");
        Assert.True(SpinWait.SpinUntil(() => Found().Count == 3, 3000));

        var found = Found();
        Assert.StartsWith("ReaderDeviceFound USB card reader", found[0]);
        Assert.StartsWith("ReaderDeviceFound USB barcode scanner", found[1]);
        Assert.StartsWith("ReaderDeviceFound USB card reader ", found[2]); // the next free number
        Assert.NotEqual(found[0], found[2]);
        Assert.Contains(Events, e => e.StartsWith("CardRollSucceeded 4006381333931 USB barcode scanner"));
        var saved = ReaderDevicesConfig.Load(config.FileName).KeyboardDevices.Select(reader => "ReaderDeviceFound " + reader.Name + " " + reader.Type);
        Assert.Subset(new HashSet<string>(saved), new HashSet<string>(found));
    }

    [Fact]
    public void TypingReachesTheApplicationAndFullModeRegistersTheKeyboard()
    {
        Plug("kbd6", "0606", "0001");

        WinApi.TypeText("kbd6", "Hi 1", 150).Wait();
        SpinWait.SpinUntil(() => Text() == "Hi 1", 3000);
        Assert.Equal("Hi 1", Text());
        Assert.Contains("KeyPressed down KEY_H", Events);
        Assert.DoesNotContain(Events, e => e.StartsWith("ReaderDeviceFound"));

        SetMode(ReaderDeviceSearchMode.Full);
        try
        {
            WinApi.TypeText("kbd6", "a", 150).Wait();
            Assert.True(WaitFor("ReaderDeviceFound USB keyboard KeyboardMagDevice"));
            Assert.True(SpinWait.SpinUntil(() => Text() == "Hi 1a", 3000));
        }
        finally
        {
            SetMode(ReaderDeviceSearchMode.Standard);
        }
    }

    [Fact]
    public void TrackFromKeyboardsOnlyDeviceFailsWithTheReaderConfigError()
    {
        var path = Plug("kbd7", "0707", "0001");
        AddReader("kbd7", path, ReaderDeviceType.KeyboardMagDevice, r => r.SetupMethod = ReaderDeviceSetupMethod.Code);

        Swipe("kbd7", ";7777777777=2512?");

        Assert.True(WaitFor("CardRollFailed " + InputProcessorsLocalResources.ErrorReaderConfig));
        Assert.Equal(";7777777777=2512?", Text());
    }

    [Fact]
    public void UndefinedModeStopsDetectionAndStandardBringsItBack()
    {
        Plug("unknown8", "0808", "0001");

        SetMode(ReaderDeviceSearchMode.Undefined);
        try
        {
            Swipe("unknown8", ";8888888888=2512?");
            Assert.True(SpinWait.SpinUntil(() => Text() == ";8888888888=2512?", 3000));
            Assert.DoesNotContain("CardRolling", Events);
        }
        finally
        {
            SetMode(ReaderDeviceSearchMode.Standard);
        }

        Swipe("unknown8", ";8888888888=2512?");
        Assert.True(WaitFor("CardRolling"));
        Assert.True(SpinWait.SpinUntil(() => Found().Count == 1, 3000)); // no event of this roll reaches the next test
    }

    [Fact]
    public void MouseClickReleasesHeldModifierKeys()
    {
        // A device with a reader alone waits a second before it releases keys that are no track.
        var path = Plug("msr9", "0909", "0001");
        AddReader("msr9", path, ReaderDeviceType.Msr);

        Swipe("msr9", "{SHIFT}");
        Assert.DoesNotContain("KeyPressed down SHIFT", Events);
        WinApi.ClickMouse();

        Assert.True(WaitFor("KeyPressed down SHIFT", 500));
    }

    [Fact]
    public void ReaderReconnectedUnderNewInstancePathKeepsItsConfiguration()
    {
        var path = Plug("msr10", "1010", "0001");
        var reader = AddReader("msr10", path, ReaderDeviceType.Msr, r => r.Prefix = ";");
        WinApi.UnplugDevice("msr10");

        var newPath = path.Replace("7&2a3b", "8&77ff");
        WinApi.PlugDevice("msr10", newPath);

        Assert.True(SpinWait.SpinUntil(() => reader.DeviceId == newPath, 3000));
        var saved = string.Empty;
        On(() => saved = File.ReadAllText(config.FileName)); // the service saves on the UI thread
        Assert.Contains(newPath.Replace("&", "&amp;"), saved);
        Swipe("msr10", ";1010101010=2512?");
        Assert.True(WaitFor("CardRollSucceeded 1010101010=2512? msr10"));
    }

    [Fact]
    public void ExclusiveAccessPassesTheDeviceByTheDriverAndRefusesAnotherHolder()
    {
        var path = Plug("excl", "1111", "0001");
        AddReader("excl", path, ReaderDeviceType.Msr);
        var device = Service.EnumerateHardwareKeyboardDevices().Single(item => item.HardwareId == path);
        var holder = new object();
        Exception refused = null;
        EventHandler<Brarovo.Framework.Common.EventArgs<IRawInputItem>> hold = (s, e) =>
        {
            try { Service.HoldInput(new object()); } catch (InvalidOperationException ex) { refused = ex; }
        };
        On(() => Service.RegisterExclusiveAccess(holder, device, null));
        Service.RawInputReceived += hold;
        try
        {
            Swipe("excl", ";1111=2512?");
            Assert.True(SpinWait.SpinUntil(() => Text() == ";1111=2512?", 3000));
        }
        finally
        {
            Service.RawInputReceived -= hold;
            On(() => Service.UnRegisterExclusiveAccess(holder, device));
        }

        Assert.NotNull(refused);
        Assert.DoesNotContain("CardRolling", Events);
    }
}
