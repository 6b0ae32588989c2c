// Stand-in for the maker's framework library Brarovo.Framework.Common.CardProcessor (not served by any
// registry): the reader device descriptions and the track data that the keyboard service reads and writes.
using System;
using System.Xml.Serialization;

namespace Brarovo.Framework.Common.CardProcessor
{
    public enum ReaderDeviceType
    {
        KeyboardMagDevice,
        Msr,
        Barcode
    }

    public enum ReaderDeviceSetupMethod
    {
        Code,
        Simple,
        Mask,
        Regex
    }

    public enum ReaderDeviceCaseConversion
    {
        DoNotConvert,
        Upper,
        Lower,
        Sandbox
    }

    public enum ReaderDeviceSearchMode
    {
        Undefined,
        Standard,
        Full
    }

    public abstract class ReaderDevice
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public ReaderDeviceType Type { get; set; }
        public string DeviceId { get; set; }
    }

    public class KeyboardReaderDevice : ReaderDevice
    {
        public bool IsAutoSettings { get; set; }
        public string DeviceName { get; set; }
        public string Prefix { get; set; } = string.Empty;
        public string Suffix { get; set; } = string.Empty;
        public string Mask { get; set; } = string.Empty;
        public string Regex { get; set; } = string.Empty;
        public uint IntercharacterTimeout { get; set; }
        public ReaderDeviceSetupMethod SetupMethod { get; set; }
        public ReaderDeviceCaseConversion CaseConversion { get; set; }
        /// <summary>Prefix and suffix masked for a log.</summary>
        [XmlIgnore] public string MaskedPrefix => CardUtils.MaskCardTrack(Prefix ?? string.Empty);
        [XmlIgnore] public string MaskedSuffix => CardUtils.MaskCardTrack(Suffix ?? string.Empty);
    }

    public class WaiterLockDevice : ReaderDevice
    {
        public string WaiterLockPortName { get; set; }
    }

    public sealed class MagnetTrackData
    {
        public MagnetTrackData(ReaderDevice readerDevice, string rawData, string track1, string track2, string track3)
        {
            ReaderDevice = readerDevice;
            RawData = rawData;
            Track1 = track1;
            Track2 = track2;
            Track3 = track3;
        }

        public ReaderDevice ReaderDevice { get; }
        public string RawData { get; }
        public string Track1 { get; }
        /// <summary>The captured track.</summary>
        public string Track2 { get; }
        public string Track3 { get; }
    }
}
