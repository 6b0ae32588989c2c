// The example: the start that a caller of the library writes. A form with a focused text box stands for the
// application that receives typing; commands on standard input play the user's and the hardware's part.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Brarovo.Framework.Common.CardProcessor;
using Brarovo.Framework.Windows;
using Brarovo.Input.Processors.Services.Keyboard;

internal static class Program
{
    private static readonly TextBox TextBox = new TextBox { Multiline = true, Dock = DockStyle.Fill };

    [STAThread]
    private static void Main()
    {
        var form = new Form { Text = "Example" };
        form.Controls.Add(TextBox);
        form.Shown += (sender, e) =>
        {
            TextBox.Focus();
            var config = ReaderDevicesConfig.Load(Path.Combine(Path.GetTempPath(), "example-readers.xml"));
            config.Save();
            Start(config);
            new Thread(() => ReadCommands(form)) { IsBackground = true }.Start();
        };
        Application.Run(form);
    }

    private static void Start(ReaderDevicesConfig config)
    {
        var service = KeyboardInputService.Instance;
        service.Configurate(config, blockOnHold: true);
        service.KeyPressed += (s, e) => Console.WriteLine("KeyPressed " + (e.Value.IsKeyDown ? "down " : "up ") +
            (e.Value.CharCode != '\0' ? e.Value.CharCode.ToString() : e.Value.VirtualKeyCode.ToString()));
        service.ReaderDeviceFound += (s, e) => Console.WriteLine("ReaderDeviceFound " + e.Value.Name + " " + e.Value.Type);
        service.HardwareDevicesChanged += (s, e) => Console.WriteLine("HardwareDevicesChanged " + e.Value.Count);
        service.ConfigChanged += (s, e) => Console.WriteLine("ConfigChanged " +
            string.Join(", ", e.Value.KeyboardDevices.Select(reader => reader.Name + " " + reader.Type + " " + reader.DeviceId)));

        var driver = KeyboardDriver.Instance;
        driver.CardRolling += (s, e) => Console.WriteLine("CardRolling");
        driver.CardRollSucceeded += (s, e) => Console.WriteLine("CardRollSucceeded " + e.Value.Track2 + " " + e.Value.ReaderDevice?.Name);
        driver.CardRollFailed += (s, e) => Console.WriteLine("CardRollFailed " + e.Message);
        driver.CardRollCompleted += (s, e) => Console.WriteLine("CardRollCompleted");
    }

    private static void ReadCommands(Form form)
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Split(new[] { ' ' }, 2);
            var rest = words.Length > 1 ? words[1] : string.Empty;
            Task typing = null;
            form.Invoke(new Action(() => typing = Run(words[0], rest)));
            typing?.Wait();
            if (words[0] == "quit")
                break;
        }
    }

    private static Task Run(string command, string rest)
    {
        var args = rest.Split(' ');
        var service = KeyboardInputService.Instance;
        switch (command)
        {
            case "swipe":
            case "type":
                var pair = rest.Split(new[] { ' ' }, 2);
                return WinApi.TypeText(pair[0], pair[1], command == "swipe" ? 3 : 150);
            case "plug":
                WinApi.PlugDevice(args[0], args[1]);
                break;
            case "unplug":
                WinApi.UnplugDevice(args[0]);
                break;
            case "click":
                WinApi.ClickMouse();
                break;
            case "mode":
                KeyboardDriver.Instance.SearchMode = (ReaderDeviceSearchMode)Enum.Parse(typeof(ReaderDeviceSearchMode), args[0]);
                break;
            case "devices":
                foreach (var device in service.EnumerateHardwareKeyboardDevices())
                    Console.WriteLine(device.ConnectionPort + " " + device.DeviceDescription + " " + device.HardwareId);
                break;
            case "text":
                Console.WriteLine("text " + TextBox.Text);
                break;
            case "reader":
                AddReader(args);
                break;
            case "quit":
                KeyboardDriver.Instance.Dispose();
                try
                {
                    service.Dispose();
                }
                catch (InvalidCastException)
                {
                    // Mono's X11 driver fails to destroy a native window that no Control owns (DispatchWindow).
                }

                Application.Exit();
                break;
        }

        return null;
    }

    private static void AddReader(string[] args)
    {
        var device = KeyboardInputService.Instance.EnumerateHardwareKeyboardDevices().First(item => item.DeviceDescription == args[0]);
        var reader = new KeyboardReaderDevice
        {
            Id = Guid.NewGuid(), Name = args[0], DeviceName = args[0], DeviceId = device.HardwareId, IntercharacterTimeout = 200,
            Type = (ReaderDeviceType)Enum.Parse(typeof(ReaderDeviceType), args[1]),
            SetupMethod = (ReaderDeviceSetupMethod)Enum.Parse(typeof(ReaderDeviceSetupMethod), args[2], true)
        };
        try
        {
            if (reader.SetupMethod == ReaderDeviceSetupMethod.Mask)
                TrackFilterMatcher.ValidateMask(reader.Mask = args[3]);
            else if (reader.SetupMethod == ReaderDeviceSetupMethod.Regex)
                TrackFilterMatcher.ValidateRegex(reader.Regex = args[3]);
            else
            {
                reader.Prefix = args.Length > 3 ? args[3] : string.Empty;
                reader.Suffix = args.Length > 4 ? args[4] : string.Empty;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("refused: " + e.Message);
            return;
        }

        var config = (ReaderDevicesConfig)KeyboardInputService.Instance.ReaderDevicesConfig;
        config.KeyboardDevices.Add(reader);
        config.Save();
        KeyboardInputService.Instance.Configurate(config, blockOnHold: true);
    }
}
