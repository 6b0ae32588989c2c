using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.CardProcessor;
using Brarovo.Framework.Windows;
using Brarovo.Input.Processors.Services.Keyboard;
using Microsoft.Win32;
using Xunit;
using Setup = Brarovo.Framework.Common.CardProcessor.ReaderDeviceSetupMethod;
using VK = Brarovo.Framework.Windows.WinApi.VirtualKeyCode;

public class RuleTests
{
    private const BindingFlags All = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    // The library's internal classes are reached by reflection.
    private static readonly Type Buffer = Internal("KeyboardBuffer"), Parser = Internal("HidDeviceParser");
    private static Type Internal(string name) => typeof(Filter).Assembly.GetType(typeof(Filter).Namespace + "." + name);

    private static T Call<T>(Type type, string name, object target, params object[] args)
    {
        try { return (T)type.GetMethod(name, All).Invoke(target, args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }

    private static IEnumerable<RawInputItem> FindUpDown(List<RawInputItem> buffer, RawInputItem input) =>
        Call<IEnumerable<RawInputItem>>(Buffer, "FindMatchingUpDown", null, buffer, input);
    private static bool IsReverse(RawInputItem a, RawInputItem b) => Call<bool>(typeof(RawInputItem), "IsReverse", null, a, b);
    private static bool Is(string test, string path) => Call<bool>(Parser, test, null, path);
    private static string Description(string path) => Call<string>(Parser, "ReadDeviceDescriptionOrDefault", null, path, "default");

    private static (bool, uint, uint) Hid(string path)
    {
        var args = new object[] { path, null, null };
        return (Call<bool>(Parser, "TryParseHid", null, args), (uint)args[1], (uint)args[2]);
    }

    private static RawInputItem Key(VK vk, ushort scan, bool down, bool e0 = false, int device = 1)
    {
        var raw = new WinApi.NativeRawInput { Header = { Type = WinApi.RawInputDeviceType.KEYBOARD, Device = new IntPtr(device) } };
        raw.Data.Keyboard.VKey = vk;
        raw.Data.Keyboard.MakeCode = scan;
        raw.Data.Keyboard.Flags = (down ? 0 : WinApi.RawInputScanCodeFlags.KEY_BREAK) | (e0 ? WinApi.RawInputScanCodeFlags.KEY_E0 : 0);
        Assert.True(RawInputItem.GetKeyboardInput(raw, out var item));
        return item;
    }

    private static string Capture(Setup method, string pattern, string raw, out int score) =>
        TrackFilterMatcher.CreateFrom(new KeyboardReaderDevice
        {
            SetupMethod = method, Prefix = ";", Suffix = "?",
            Mask = method == Setup.Mask ? pattern : "{", Regex = method == Setup.Regex ? pattern : "("
        }).GetCapture(raw, out score);

    [Fact]
    public void PrefixSuffixReadersStripBothEndsAndRejectOverlapOrMissingEnds()
    {
        // Code acts as Simple; the garbage Mask and Regex are not read.
        foreach (var method in new[] { Setup.Simple, Setup.Code })
        {
            Assert.Equal("1234", Capture(method, null, ";1234?", out var score));
            Assert.Equal(2, score);
            Assert.Null(Capture(method, null, "1234?", out score));
            Assert.Null(Capture(method, null, ";1234", out score));
        }

        var reader = new KeyboardReaderDevice { Prefix = ";", Suffix = ";" }; // Code, the default
        Assert.Null(TrackFilterMatcher.CreateFrom(reader).GetCapture(";", out var s1)); // overlap
        Assert.Equal(0, s1);
        reader.Prefix = "";
        Assert.Equal("12", TrackFilterMatcher.CreateFrom(reader).GetCapture("12;", out var s2));
        Assert.Equal(1, s2);
        Assert.Throws<ArgumentNullException>(() => TrackFilterMatcher.CreateFrom(null));
    }

    [Fact]
    public void MaskReaderCapturesBracedPartAndScoresTenOnlyOnMatch()
    {
        Assert.Equal("1234=25", Capture(Setup.Mask, ";{####*}?", ";1234=25?", out var score));
        Assert.Equal(10, score);
        Assert.Null(Capture(Setup.Mask, ";{####*}?", ";12a4=25?", out score));
        Assert.Equal(0, score);
    }

    [Fact]
    public void RegexReaderPicksGroupsInOrderTrackTrackBinHexIdThenWholeInput()
    {
        string Regex(string pattern, string raw, out int score) => Capture(Setup.Regex, pattern, raw, out score);

        Assert.Equal("12", Regex(@"(?<hexId>\d)(?<trackBin>;)(?<track>\d+)", "7;12", out var score));
        Assert.Equal(20, score);
        Assert.Equal("4142", Regex(@"(?<hexId>\d)(?<trackBin>[A-Z]+)", "7AB", out score));
        Assert.Equal("7", Regex(@"(?<track>X)?(?<hexId>\d)", "7", out score));
        Assert.Equal("E99?", Regex(@"\?$", "E99?", out score));
        Assert.Equal("1\n2", Regex(@"^(?<track>.+)$", "1\n2", out score)); // Singleline: '.' crosses tracks
        Assert.Null(Regex(@"^;\d+$", "abc", out score));
        Assert.Equal(0, score);
        Assert.Throws<OverflowException>(() => Regex(@"(?<trackBin>.+)", "\u0416", out score));
    }

    [Fact]
    public void InvalidMaskOrRegexIsReportedAsBrarovoException()
    {
        Assert.Throws<BrarovoException>(() => TrackFilterMatcher.ValidateMask("{12"));
        Assert.Throws<BrarovoException>(() => TrackFilterMatcher.ValidateRegex("(?<track>"));
        Assert.Throws<BrarovoException>(() => Capture(Setup.Regex, "[", "", out _));
        Assert.Throws<BrarovoException>(() => Capture(Setup.Mask, "}", "", out _));
        TrackFilterMatcher.ValidateMask(";{*}?");
        TrackFilterMatcher.ValidateRegex(";(?<track>.+)");
    }

    [Fact]
    public void RemoveUntilDropsOnlyTheSameDevicesEntriesUpToTheLastInput()
    {
        RawInputItem a1 = Key(VK.KEY_A, 30, true), b1 = Key(VK.KEY_B, 48, true, device: 2),
            a2 = Key(VK.KEY_C, 46, true), a3 = Key(VK.KEY_D, 32, true);
        var list = new List<RawInputItem> { a1, b1, a2, a3 };
        Call<object>(Buffer, "RemoveUntil", null, list, a2);
        Assert.Equal(new[] { b1, a3 }, list);

        list = new List<RawInputItem> { a1, b1, a3 };
        Call<object>(Buffer, "RemoveUntil", null, list, a2);
        Assert.Equal(new[] { b1 }, list);
    }

    [Fact]
    public void FindMatchingUpDownFollowsTheReverseRunOfTheInput()
    {
        RawInputItem Down(VK vk) => Key(vk, (ushort)vk, true);
        RawInputItem Up(VK vk) => Key(vk, (ushort)vk, false);

        // Key down: the first unbroken run of its key ups after it.
        RawInputItem down = Down(VK.KEY_A), up1 = Up(VK.KEY_A), up2 = Up(VK.KEY_A);
        var buffer = new List<RawInputItem> { down, Down(VK.KEY_B), up1, up2, Up(VK.KEY_B), Up(VK.KEY_A) };
        Assert.Equal(new[] { up1, up2 }, FindUpDown(buffer, down));

        // Key up: the nearest unbroken run of its key downs before it.
        RawInputItem down1 = Down(VK.KEY_A), down2 = Down(VK.KEY_A), up = Up(VK.KEY_A);
        Assert.Equal(new[] { down1, down2 }, FindUpDown(new List<RawInputItem> { Down(VK.KEY_C), down1, down2, Down(VK.KEY_B), up }, up));

        Assert.Empty(FindUpDown(buffer, Down(VK.KEY_A)));
        Assert.Throws<ArgumentNullException>(() => FindUpDown(null, down));
        Assert.Throws<ArgumentNullException>(() => FindUpDown(buffer, null));
    }

    [Fact]
    public void HidParserRecognisesPortsAndIds()
    {
        Assert.True(Is("TryParsePs2", @"\\?\ACPI#pnp0303#4&1d&0#{x}"));
        Assert.True(Is("TryParsePs2", @"acpi\VMW0001\0"));
        Assert.False(Is("TryParsePs2", @"\\?\HID#VID_0801&PID_0001#7&2a#{x}"));
        Assert.True(Is("TryParseDigitizer", @"\\?\HID#Digitizer#1#{x}"));
        Assert.False(Is("TryParseDigitizer", @"\\?\HID#VID_0801&PID_0001#1#{x}"));

        Assert.Equal((true, 0x0AF1u, 0xC52Bu), Hid(@"\\?\HID#VID_0aF1&PID_C52B&MI_00#7&1#{x}"));
        Assert.Equal((true, 1u, 2u), Hid(@"USB\VID_0001&PID_0002\5"));
        Assert.Equal((false, 0u, 0u), Hid(@"\\?\HID#VID_08G1&PID_0001#1#{x}"));
    }

    [Fact]
    public void DeviceDescriptionIsReadFromRegistryAfterTheFirstSemicolonOrFallsBack()
    {
        const string path = @"\\?\HID#VID_0BAD&PID_0A01#9&rule#{x}";
        WinApi.PlugDevice("scanner;left", path); // DeviceDesc "@keyboard.inf,%keyboard%;scanner;left"
        Assert.Equal("scanner;left", Description(path));
        WinApi.UnplugDevice("scanner;left");

        const string plainKey = @"System\CurrentControlSet\Enum\HID\VID_0BAD&PID_0A02\9&rule";
        using (var key = Registry.LocalMachine.CreateSubKey(plainKey))
            key.SetValue("DeviceDesc", "Plain reader");
        var plain = Description(@"\\?\HID#VID_0BAD&PID_0A02#9&rule#{x}");
        Registry.LocalMachine.DeleteSubKeyTree(plainKey);
        Assert.Equal("Plain reader", plain);

        Assert.Equal("default", Description(@"\\?\HID#VID_0BAD&PID_0A03#9&none#{x}"));
        Assert.Equal("default", Description(@"\\?\HID#VID_0BAD"));
        Assert.Equal("default", Description("abc"));
    }

    [Fact]
    public void DeviceStateTracksModifierSidesAndHeldKeys()
    {
        var state = new DeviceKeyboardState();
        state.ProcessInput(Key(VK.SHIFT, 42, true));
        Assert.Equal(KeyModifiers.LeftShift, state.Modifiers);
        state.ProcessInput(Key(VK.SHIFT, 54, true));
        Assert.Equal(KeyModifiers.Shift, state.Modifiers);
        state.ProcessInput(Key(VK.SHIFT, 42, false));
        Assert.Equal(KeyModifiers.RightShift, state.Modifiers);
        state.ProcessInput(Key(VK.CONTROL, 29, true, e0: true));
        state.ProcessInput(Key(VK.MENU, 56, true));
        Assert.Equal(KeyModifiers.RightShift | KeyModifiers.RightControl | KeyModifiers.LeftMenu, state.Modifiers);
        state.ResetShiftModifier();
        Assert.Equal(KeyModifiers.RightControl | KeyModifiers.LeftMenu, state.Modifiers);

        // Caps Lock comes only from the main-thread state, never from the device's own keys.
        state.ProcessInput(Key(VK.CAPITAL, 58, true));
        Assert.Equal(KeyModifiers.RightControl | KeyModifiers.LeftMenu, state.Modifiers);
        state.CopyToggleModifiersFrom(KeyModifiers.CapsLock | KeyModifiers.LeftShift);
        Assert.Equal(KeyModifiers.RightControl | KeyModifiers.LeftMenu | KeyModifiers.CapsLock, state.Modifiers);
        state.CopyToggleModifiersFrom(KeyModifiers.None);
        Assert.Equal(KeyModifiers.RightControl | KeyModifiers.LeftMenu, state.Modifiers);

        // Held keys: modifiers and PACKET are not counted, auto-repeat raises the key's count.
        state.Reset();
        Assert.Equal((WinApi.GetKeyState((int)VK.CAPITAL) & 1) == 1 ? KeyModifiers.CapsLock : KeyModifiers.None, state.Modifiers);
        foreach (var key in new[] { VK.SHIFT, VK.KEY_A, VK.KEY_A, VK.PACKET })
            state.ProcessInput(Key(key, key == VK.SHIFT ? (ushort)42 : (ushort)30, true));
        Assert.Equal(1, state.PressedKeysCount);
        Assert.Equal(2, state.PressedKeys[VK.KEY_A]);
        Assert.Equal(1, state.PressedKeys[VK.LSHIFT]);
        state.ProcessInput(Key(VK.KEY_A, 30, false));
        Assert.Equal(0, state.PressedKeys[VK.KEY_A]);
        Assert.Equal(0, state.PressedKeysCount);
        state.Reset();
        Assert.Empty(state.PressedKeys);
    }

    [Fact]
    public void AltNumpadDigitsAreCollectedWhileAltIsHeldAndAnyOtherKeyBreaksThem()
    {
        var state = new DeviceKeyboardState();
        state.Reset();
        Assert.Equal(string.Empty, state.AltNumpadString);
        state.ProcessInput(Key(VK.MENU, 56, true));
        foreach (var scan in new ushort[] { 79, 80, 81 })
        {
            state.ProcessInput(Key(VK.NUMPAD1, scan, true));
            state.ProcessInput(Key(VK.NUMPAD1, scan, false));
        }
        state.ProcessInput(Key(VK.MENU, 56, false));
        Assert.Equal("123", state.AltNumpadString);
        state.ProcessInput(Key(VK.KEY_A, 30, true));
        Assert.Null(state.AltNumpadString);

        state.ProcessInput(Key(VK.MENU, 56, true, e0: true));
        state.ProcessInput(Key(VK.NUMPAD4, 75, true));
        Assert.Equal("4", state.AltNumpadString);
        state.ProcessInput(Key(VK.UP, 72, true, e0: true)); // shares numpad 8's scan code
        Assert.Null(state.AltNumpadString);
        state.ProcessInput(Key(VK.NUMPAD5, 76, true));
        state.ProcessInput(Key(VK.KEY_B, 48, true));
        Assert.Null(state.AltNumpadString);
    }

    [Fact]
    public void MainThreadCapsLockFlipsOnKeyDownOnly()
    {
        var state = (MainThreadKeyboardState)Activator.CreateInstance(typeof(MainThreadKeyboardState), true);
        var before = state.Modifiers & KeyModifiers.CapsLock;
        state.ProcessInput(Key(VK.CAPITAL, 58, true));
        state.ProcessInput(Key(VK.CAPITAL, 58, false));
        Assert.Equal(before ^ KeyModifiers.CapsLock, state.Modifiers & KeyModifiers.CapsLock);
        state.ProcessInput(Key(VK.CAPITAL, 58, true));
        Assert.Equal(before, state.Modifiers & KeyModifiers.CapsLock);
        state.ProcessInput(Key(VK.MENU, 56, true, e0: true));
        Assert.Equal(KeyModifiers.RightMenu, state.Modifiers & ~KeyModifiers.CapsLock);
    }

    [Fact]
    public void ReversePairsAreTheSameKeyOnTheSameSideInTheOppositeDirection()
    {
        Assert.True(IsReverse(Key(VK.KEY_A, 30, true), Key(VK.KEY_A, 30, false)));
        Assert.False(IsReverse(Key(VK.KEY_A, 30, true), Key(VK.KEY_A, 30, true)));
        Assert.False(IsReverse(Key(VK.CONTROL, 29, true), Key(VK.CONTROL, 29, false, e0: true)));
        Assert.False(IsReverse(Key(VK.SHIFT, 42, true), Key(VK.SHIFT, 54, false)));
        Assert.False(IsReverse(Key(VK.NUMPAD8, 72, true), Key(VK.KEY_8, 72, false)));
    }

    private static RawInputItem Feed(HardwareKeyboardDevice device, VK vk, ushort scan, bool down = true, bool e0 = false)
    {
        var input = Key(vk, scan, down, e0);
        typeof(RawInputItem).GetProperty("Device", All).SetValue(input, device);
        device.UpdateKeyboardState(input);
        Call<object>(typeof(RawInputItem), "UpdateStateFromDevice", input);
        return input;
    }

    [Fact]
    public void LockKeysAndSystemShortcutsAreNeverBlocked()
    {
        var device = HardwareKeyboardDevice.FromHandle(new IntPtr(-4711)); // unlisted: a fresh device state
        Assert.True(Feed(device, VK.KEY_A, 30).CanBlockInput);
        Assert.False(Feed(device, VK.CAPITAL, 58).CanBlockInput);
        Assert.False(Feed(device, VK.NUMLOCK, 69).CanBlockInput);
        Assert.False(Feed(device, VK.LWIN, 91, e0: true).CanBlockInput);
        Assert.False(Feed(device, VK.KEY_L, 38).CanBlockInput); // Win+L
        Feed(device, VK.LWIN, 91, false, true);
        Assert.True(Feed(device, VK.KEY_L, 38).CanBlockInput);

        Assert.True(Feed(device, VK.TAB, 15).CanBlockInput);
        Feed(device, VK.MENU, 56);
        Assert.False(Feed(device, VK.TAB, 15).CanBlockInput);
        Assert.True(Feed(device, VK.DELETE, 83, e0: true).CanBlockInput);
        Feed(device, VK.CONTROL, 29);
        Assert.False(Feed(device, VK.DELETE, 83, e0: true).CanBlockInput);
        Feed(device, VK.MENU, 56, false);
        Assert.True(Feed(device, VK.DELETE, 83, e0: true).CanBlockInput);
    }

    [Fact]
    public void AltAndModifierChordsCannotBeInterruptedAndNonReaderKeysAreManual()
    {
        var device = HardwareKeyboardDevice.FromHandle(new IntPtr(-4712));
        var a = Feed(device, VK.KEY_A, 30);
        Assert.True(a.CanInterruptInput);
        Assert.False(a.IsManualOnly);
        Assert.True(Feed(device, VK.KEY_A, 30).IsManualOnly); // auto-repeat
        Feed(device, VK.KEY_A, 30, false);
        Assert.True(Feed(device, VK.F5, 63).IsManualOnly);
        Assert.False(Feed(device, VK.RETURN, 28).IsManualOnly);

        Assert.False(Feed(device, VK.SHIFT, 42).CanInterruptInput);
        Assert.True(Feed(device, VK.KEY_B, 48).CanInterruptInput);
        Assert.True(Feed(device, VK.SHIFT, 42, false).CanInterruptInput);
        Feed(device, VK.MENU, 56);
        Assert.False(Feed(device, VK.KEY_C, 46).CanInterruptInput);
    }

    [Fact]
    public void FilterRaisesDecodedKeyMessagesOnlyAndPassesOnHandled()
    {
        var filter = new Filter();
        var raised = new List<KeyboardMessageEventArgs>();
        filter.KeyboardMessageReceived += (s, e) => { raised.Add(e); e.Handled = e.VirtualCode == (int)VK.KEY_H; };
        bool Send(Filter f, int msg, long wParam, long lParam = 0)
        {
            var m = Message.Create(new IntPtr(5), msg, new IntPtr(wParam), new IntPtr(lParam));
            return f.PreFilterMessage(ref m);
        }

        Assert.False(Send(filter, 0x100, 0x41, 1 | (30 << 16) | (1 << 24)));
        var e1 = raised.Single();
        Assert.Equal((0x41, 30, true, true), (e1.VirtualCode, e1.ScanCode, e1.IsExtended, e1.IsKeyDown));
        foreach (var msg in new[] { 0x102, 0xFF, 0x10A }) // WM_CHAR, non-key
            Assert.False(Send(filter, msg, 0x41));
        Assert.Single(raised);

        Send(filter, 0x104, 0x12);
        Send(filter, 0x105, 0x12);
        Send(filter, 0x101, 231 | (0x416 << 16));
        Assert.True(Send(filter, 0x100, (int)VK.KEY_H));
        Assert.Equal((true, 0), (raised[1].IsKeyDown, (int)raised[1].UnicodeChar));
        Assert.False(raised[2].IsKeyDown);
        Assert.Equal(0x416, raised[3].UnicodeChar);

        var throwing = new Filter(); // a subscriber's exception lets the message pass
        throwing.KeyboardMessageReceived += (s, e) => { e.Handled = true; throw new InvalidOperationException(); };
        Assert.False(Send(throwing, 0x100, 0x41));
    }

    private static void SetLastTick(DispatchWindow window, int? msAgo) => typeof(DispatchWindow).GetField("lastTickCount", All)
        .SetValue(window, msAgo.HasValue ? (object)(Environment.TickCount - msAgo.Value) : null);

    private static void Tick(DispatchWindow window, int? lastTickMsAgo)
    {
        SetLastTick(window, lastTickMsAgo);
        Call<object>(window.GetType(), "OnTimer", window);
    }

    [Fact]
    public void PerformanceTimerCountsEveryTickButWakesWatchersOnlyAfterTwoValidTicksInARow()
    {
        // No native window: a second raw input target would take other tests' input.
        var type = typeof(DispatchWindow);
        var window = (DispatchWindow)FormatterServices.GetUninitializedObject(type);
        GC.SuppressFinalize(window);
        type.GetField("gate", All).SetValue(window, new object());
        type.GetField("performanceWatchers", All).SetValue(window, new List<Pair<Action, CancellationToken>>());

        window.StartPerformanceTimer();
        try
        {
            var woken = 0;
            Assert.False(window.CheckUiResponsiveOrSubscribe(() => woken++, CancellationToken.None));
            Tick(window, null); // first tick: valid, nothing to measure yet
            Tick(window, 200);  // freeze: too long
            Tick(window, 30);
            Assert.Equal(0, woken);
            Tick(window, 30);   // second valid tick in a row
            Assert.Equal(1, woken);
            Tick(window, 30);
            Assert.Equal(1, woken);
            Assert.Equal(5, window.PerformanceTickCounter);
            Assert.True(window.CheckUiResponsiveOrSubscribe(() => woken++, CancellationToken.None));

            SetLastTick(window, 100); // no tick for more than 60 ms
            var cancelled = new CancellationTokenSource();
            Assert.False(window.CheckUiResponsiveOrSubscribe(() => woken++, cancelled.Token));
            cancelled.Cancel();
            Tick(window, 0);    // freeze: too short
            Tick(window, 30);
            Assert.False(window.CheckUiResponsiveOrSubscribe(() => woken++, CancellationToken.None));
            Tick(window, 30);   // wakes the live watcher, skips the cancelled one
            Assert.Equal(2, woken);
            Assert.Equal(8, window.PerformanceTickCounter);
        }
        finally
        {
            window.StopPerformanceTimer();
        }

        Assert.Null(window.PerformanceTickCounter);
        Tick(window, 30);
        Assert.Null(window.PerformanceTickCounter);
    }
}
