// Stands in for Windows' WMI (System.Management), whose package throws
// PlatformNotSupportedException on Linux. No PnP device exists on this machine:
// a test's own call to PnPEntities.Plug or PnPEntities.Unplug plugs or unplugs one.

using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>The instances a searcher found; enumerates ManagementObject items.</summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
