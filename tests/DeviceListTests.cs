using System.Linq;
using Brarovo.Framework.Windows;
using Brarovo.Input.Processors.Services.Keyboard;
using Xunit;

public class DeviceListTests
{
    [Fact]
    public void PluggedHidReaderIsListedWithPortAndRegistryDescription()
    {
        const string path = @"\\?\HID#VID_0801&PID_0001#7&2a3b&0&0000#{884b96c3-56ef-11d1-bc8c-00a0c91405dd}";
        var handle = WinApi.PlugDevice("reader", path);

        var device = HardwareKeyboardDevice.EnumerateDeviceHandles()
            .Where(item => item.HeaderPtr == handle)
            .Select(item => HardwareKeyboardDevice.FromHandle(item.HeaderPtr))
            .Single();

        Assert.Equal(HardwareKeyboardDevice.ConnectionPortType.Hid, device.ConnectionPort);
        Assert.Equal("reader", device.DeviceDescription);
        Assert.True(device.IsTheSameHidDevice(path.Replace("7&2a3b", "8&ffff")));
        WinApi.UnplugDevice("reader");
        Assert.DoesNotContain(HardwareKeyboardDevice.EnumerateDeviceHandles(), item => item.HeaderPtr == handle);
    }
}
