// Stands in for Windows' WMI (System.Management), whose package throws
// PlatformNotSupportedException on Linux. No PnP device exists on this machine:
// a test's own call to PnPEntities.Plug or PnPEntities.Unplug plugs or unplugs one.

namespace System.Management
{
    /// <summary>
    /// A WQL event query: SELECT * FROM eventClassName WITHIN withinInterval WHERE condition.
    /// The polling interval is kept but unused: events are raised at once by PnPEntities.
    /// </summary>
    public class WqlEventQuery
    {
        public WqlEventQuery(string eventClassName, TimeSpan withinInterval, string condition)
        {
            EventClassName = eventClassName;
            WithinInterval = withinInterval;
            Condition = condition;
        }

        internal string EventClassName { get; }
        internal TimeSpan WithinInterval { get; }
        internal string Condition { get; }
    }
}
