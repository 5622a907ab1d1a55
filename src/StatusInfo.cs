/*
 * Copies the status code, message, cancel flag and device status out of a tag-keyed dictionary. A
 * missing or unparsed status code gives Status.Undefined, and a missing message gives an empty
 * string.
 */
using System;
using System.Collections.Generic;

namespace com.calranix.api
{
    public sealed class StatusInfo
    {
        internal StatusInfo(Dictionary<string, string> info)
        {
            string s = "";
            info.TryGetValue(XmlTags.Tag(XmlTag.StatusCode), out s);
            object status;
            this.Status = EnumHelper.TryParseValue(typeof(Status), EnumHelper.ValueType.Int, s, true, out status) ? (Status)status : Status.Undefined;
            Message = info.TryGetValue(XmlTags.Tag(XmlTag.StatusMessage), out s) ? s : "";
            // A missing tag gives false, but a present value other than a boolean literal makes
            // Boolean.Parse throw.
            CancelAllowed = info.TryGetValue(XmlTags.Tag(XmlTag.CancelAllowed), out s) && Boolean.Parse(s);
            this.DeviceStatus = new DeviceStatus(info);
        }

        public Status Status { get; private set; }
        public string Message { get; private set; }
        public bool CancelAllowed { get; private set; }
        public DeviceStatus DeviceStatus { get; private set; }
    }
}
