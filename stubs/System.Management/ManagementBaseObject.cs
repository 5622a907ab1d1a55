// Stands in for Windows' WMI (System.Management), whose package throws
// PlatformNotSupportedException on Linux. No PnP device exists on this machine:
// a test's own call to PnPEntities.Plug or PnPEntities.Unplug plugs or unplugs one.

using System.Collections.Generic;

namespace System.Management
{
    /// <summary>A WMI object: a read-only set of named properties.</summary>
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            // WMI property names are case-insensitive.
            this.properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        public object this[string propertyName]
        {
            get
            {
                if (propertyName == null)
                    throw new ArgumentNullException(nameof(propertyName));
                object value;
                if (!properties.TryGetValue(propertyName, out value))
                    throw new ArgumentException("Not found: property " + propertyName, nameof(propertyName));
                return value;
            }
        }
    }

    /// <summary>A WMI class instance, such as one Win32_PnPEntity.</summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties)
        {
        }
    }
}
