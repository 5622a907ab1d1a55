// Stands in for Windows' WMI (System.Management), whose package throws
// PlatformNotSupportedException on Linux. No PnP device exists on this machine:
// a test's own call to PnPEntities.Plug or PnPEntities.Unplug plugs or unplugs one.

using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Watches for instance events. While started, EventArrived is raised synchronously on the
    /// thread that calls PnPEntities.Plug (for __InstanceCreationEvent) or PnPEntities.Unplug
    /// (for __InstanceDeletionEvent), if the condition is "TargetInstance ISA 'Win32_PnPEntity'".
    /// </summary>
    public class ManagementEventWatcher
    {
        private static readonly Regex TargetIsa = new Regex(
            @"^\s*TargetInstance\s+ISA\s+'(\w+)'\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Watchers between Start() and Stop(), in start order.
        private static readonly List<ManagementEventWatcher> started = new List<ManagementEventWatcher>();

        private readonly WqlEventQuery query;
        private string eventClassName;
        private string targetClassName;

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            Scope = scope;
            this.query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        internal ManagementScope Scope { get; }

        public void Start()
        {
            Match match = TargetIsa.Match(query.Condition ?? "");
            if (!match.Success)
                throw new NotSupportedException(
                    "The WMI stand-in only watches \"TargetInstance ISA 'ClassName'\", not: " + query.Condition);

            lock (started)
            {
                eventClassName = query.EventClassName;
                targetClassName = match.Groups[1].Value;
                if (!started.Contains(this))
                    started.Add(this);
            }
        }

        public void Stop()
        {
            lock (started)
            {
                started.Remove(this);
            }
        }

        /// <summary>Raises EventArrived on every started watcher of this event and target class.</summary>
        internal static void Raise(string eventClass, string targetClass, ManagementBaseObject targetInstance)
        {
            List<ManagementEventWatcher> watchers;
            lock (started)
            {
                watchers = started.FindAll(w =>
                    string.Equals(w.eventClassName, eventClass, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(w.targetClassName, targetClass, StringComparison.OrdinalIgnoreCase));
            }

            var newEvent = new ManagementBaseObject(new Dictionary<string, object> { { "TargetInstance", targetInstance } });
            foreach (ManagementEventWatcher watcher in watchers)
            {
                // A handler may have stopped this watcher meanwhile.
                bool stillStarted;
                lock (started)
                {
                    stillStarted = started.Contains(watcher);
                }
                if (stillStarted)
                    watcher.EventArrived?.Invoke(watcher, new EventArrivedEventArgs(newEvent));
            }
        }
    }
}
