using System.Collections.Generic;

namespace com.calranix.api
{
    /// <summary>
    /// The reader's state as its messages report it; a tag that is absent gives "".
    /// </summary>
    public sealed class DeviceStatus
    {
        public DeviceStatus() : this(new Dictionary<string, string>())
        {
        }

        internal DeviceStatus(Dictionary<string, string> info)
        {
            SerialNumber = Read(info, XmlTag.SerialNumber);
            BatteryStatus = Read(info, XmlTag.BatteryStatus);
            BatterymV = Read(info, XmlTag.BatterymV);
            BatteryCharging = Read(info, XmlTag.BatteryCharging);
            ExternalPower = Read(info, XmlTag.ExternalPower);
            ApplicationName = Read(info, XmlTag.ApplicationName);
            ApplicationVersion = Read(info, XmlTag.ApplicationVersion);
        }

        private static string Read(Dictionary<string, string> info, XmlTag tag)
        {
            string value;
            return info.TryGetValue(XmlTags.Tag(tag), out value) && value != null ? value : "";
        }

        public string SerialNumber { get; private set; }
        public string BatteryStatus { get; private set; }
        public string BatterymV { get; private set; }
        public string BatteryCharging { get; private set; }
        public string ExternalPower { get; private set; }
        public string ApplicationName { get; private set; }
        public string ApplicationVersion { get; private set; }
    }
}
