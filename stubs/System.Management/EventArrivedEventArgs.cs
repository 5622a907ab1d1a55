// Stands in for Windows' WMI (System.Management), whose package throws
// PlatformNotSupportedException on Linux. No PnP device exists on this machine:
// a test's own call to PnPEntities.Plug or PnPEntities.Unplug plugs or unplugs one.

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        /// <summary>The event object; its "TargetInstance" is the created or deleted instance.</summary>
        public ManagementBaseObject NewEvent { get; }
    }
}
