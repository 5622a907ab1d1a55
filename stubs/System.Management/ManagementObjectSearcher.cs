// Stands in for Windows' WMI (System.Management), whose package throws
// PlatformNotSupportedException on Linux. No PnP device exists on this machine:
// a test's own call to PnPEntities.Plug or PnPEntities.Unplug plugs or unplugs one.

using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Runs a "SELECT * FROM ClassName" query. Win32_PnPEntity lists the plugged entities;
    /// any other class has no instances here.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex SelectAll = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            Match match = SelectAll.Match(query ?? "");
            if (!match.Success)
                throw new NotSupportedException("The WMI stand-in only runs \"SELECT * FROM ClassName\", not: " + query);

            if (string.Equals(match.Groups[1].Value, PnPEntities.ClassName, StringComparison.OrdinalIgnoreCase))
                return new ManagementObjectCollection(PnPEntities.Snapshot());
            return new ManagementObjectCollection(new List<ManagementObject>());
        }

        public void Dispose()
        {
        }
    }
}
