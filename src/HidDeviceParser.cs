/*
 * Gets facts about an input device from its raw device path string. It can check for PS/2 or
 * digitizer markers, pull hex vendor and product ids out of a USB/HID path, and read a readable
 * name from the device's registry key under CurrentControlSet\Enum. Every method is a stateless
 * static helper. The name lookup falls back to a given default, with a warning logged, when the
 * path cannot be mapped to a key or the key cannot be opened.
 */
using System;
using System.Security;
using System.Text.RegularExpressions;
using log4net;
using Microsoft.Win32;
using Brarovo.Framework.Common;

namespace Brarovo.Input.Processors.Services.Keyboard
{
    internal static class HidDeviceParser
    {
        /// <summary>
        /// Matches paths such as "HID#VID_1A2B&amp;PID_0003" or "USB\VID_1A2B&amp;PID_0003". Each
        /// id must be exactly four hex digits.
        /// </summary>
        private static readonly string DevicePathPattern =
            @"(USB|HID)[\\#]VID_(?<" + VendorIdGroupName + @">[0-9a-fA-F]{4})&PID_(?<" + ProductIdGroupName + @">[0-9a-fA-F]{4})";

        private static readonly Regex DevicePathRegex = new Regex(DevicePathPattern, RegexOptions.Compiled);

        private const string VendorIdGroupName = "VendorId";
        private const string ProductIdGroupName = "ProductId";

        private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof(HidDeviceParser));

        public static string ReadDeviceDescriptionOrDefault(string devicePath, string defaultDescription)
        {
            // This is just quick devicename read. It is not supported by MS API but works 
            var key = GetDeviceKey(devicePath);
            if (key == null)
            {
                Log.Warn("Couldn't read device name for " + devicePath);
                return defaultDescription;
            }

            try
            {
                var deviceDescriptor = key.GetValue("DeviceDesc").ToString();
                // DeviceDesc values may carry a prefix before ';'. For "@x.inf,%desc%;HID Keyboard
                // Device", the result is "HID Keyboard Device". With no ';', IndexOf gives -1, so
                // the whole string is returned.
                return deviceDescriptor.Substring(deviceDescriptor.IndexOf(';') + 1);
            }
            finally
            {
                // The key is closed in finally so it is released even when the read throws.
                key.Close();
            }
        }

        private static RegistryKey GetDeviceKey(string device)
        {
            if (device.Length < 4)
                return null;

            // Drops the four-character prefix of the interface path.
            // "\\?\HID#VID_1A2B&PID_0003#7&abc&0&0000#{class}" becomes
            // "HID#VID_1A2B&PID_0003#7&abc&0&0000#{class}". The split then gives the enumerator,
            // the hardware id and the instance id.
            var instance = device.Substring(4);
            var split = instance.Split('#');
            if (split.Length < 3)
                return null;

            var enumerator = split[0];
            var id = split[1];
            var record = split[2];
            // The trailing interface-class segment is ignored. Only the first three segments form
            // the Enum subkey path.
            var name = "System\\CurrentControlSet\\Enum\\" + enumerator + "\\" + id + "\\" + record;

            try
            {
                // This opens read-only. A missing key returns null, which the caller treats the
                // same as a failed parse.
                return Registry.LocalMachine.OpenSubKey(name);
            }
            catch (SecurityException e)
            {
                Log.Warn("Failed to read registry key " + name + " with message: " + e.Message);
                return null;
            }
        }

        public static bool TryParsePs2(string devicePath)
        {
            // PS/2 for virtual machines emulation uses PNP0303 and ACPI prefix 
            return devicePath.IndexOf("PNP03", StringComparison.InvariantCultureIgnoreCase) >= 0 || devicePath.IndexOf("ACPI\\", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        public static bool TryParseDigitizer(string devicePath)
        {
            return devicePath.IndexOf("DIGITIZER", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        public static bool TryParseHid(string devicePath, out uint vendorId, out uint productId)
        {
            var match = DevicePathRegex.Match(devicePath);
            if (match.Success)
            {
                // Four hex digits fit in 16 bits. "1A2B" gives vendorId 6699.
                vendorId = Convert.ToUInt32(match.Groups[VendorIdGroupName].Value, 16);
                productId = Convert.ToUInt32(match.Groups[ProductIdGroupName].Value, 16);
                return true;
            }
            // The out values are zeroed on failure because C# requires them to be assigned on
            // every return.
            vendorId = 0;
            productId = 0;
            return false;
        }
    }
}
