// Stand-in for the maker's framework library Brarovo.Framework.Common.CardProcessor (not served by any
// registry): the reader configuration that the keyboard service reads, changes and saves.
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Brarovo.Framework.Common.CardProcessor
{
    public interface IReaderDevicesConfig
    {
        List<KeyboardReaderDevice> KeyboardDevices { get; }
        WaiterLockDevice WaiterLockDevice { get; set; }
        void Save();
    }

    /// <summary>A plain configuration kept in an XML file; Save writes the readers out.</summary>
    public class ReaderDevicesConfig : IReaderDevicesConfig
    {
        public List<KeyboardReaderDevice> KeyboardDevices { get; set; } = new List<KeyboardReaderDevice>();
        public WaiterLockDevice WaiterLockDevice { get; set; }

        [XmlIgnore]
        public string FileName { get; set; }

        public static ReaderDevicesConfig Load(string fileName)
        {
            if (!File.Exists(fileName))
                return new ReaderDevicesConfig { FileName = fileName };

            using (var stream = File.OpenRead(fileName))
            {
                var config = (ReaderDevicesConfig)new XmlSerializer(typeof(ReaderDevicesConfig)).Deserialize(stream);
                config.FileName = fileName;
                return config;
            }
        }

        public void Save()
        {
            using (var stream = File.Create(FileName))
                new XmlSerializer(typeof(ReaderDevicesConfig)).Serialize(stream, this);
        }
    }
}
