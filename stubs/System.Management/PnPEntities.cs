// Stands in for Windows' WMI (System.Management), whose package throws
// PlatformNotSupportedException on Linux. No PnP device exists on this machine:
// a test's own call to PnPEntities.Plug or PnPEntities.Unplug plugs or unplugs one.

using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// Stand-in only (not part of WMI): the Win32_PnPEntity instances plugged in by tests.
    /// Thread-safe; watcher events are raised on the calling thread before Plug/Unplug returns.
    /// </summary>
    public static class PnPEntities
    {
        internal const string ClassName = "Win32_PnPEntity";

        private static readonly List<ManagementObject> plugged = new List<ManagementObject>();

        /// <summary>Adds an entity with this "Name" and raises __InstanceCreationEvent.</summary>
        public static void Plug(string name)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            var entity = new ManagementObject(new Dictionary<string, object> { { "Name", name } });
            lock (plugged)
            {
                plugged.Add(entity);
            }
            ManagementEventWatcher.Raise("__InstanceCreationEvent", ClassName, entity);
        }

        /// <summary>Removes the earliest plugged entity with this "Name" and raises __InstanceDeletionEvent.</summary>
        public static void Unplug(string name)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            ManagementObject entity;
            lock (plugged)
            {
                entity = plugged.Find(e => (string)e["Name"] == name);
                if (entity == null)
                    throw new InvalidOperationException("No plugged PnP entity is named \"" + name + "\".");
                plugged.Remove(entity);
            }
            ManagementEventWatcher.Raise("__InstanceDeletionEvent", ClassName, entity);
        }

        internal static List<ManagementObject> Snapshot()
        {
            lock (plugged)
            {
                return new List<ManagementObject>(plugged);
            }
        }
    }
}
