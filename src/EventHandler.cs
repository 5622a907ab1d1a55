/*
 * Fans device, transaction and log callbacks out to registered listeners on thread-pool threads.
 * One instance keeps a list per listener interface. RegisterEvents and UnregisterEvents edit those
 * lists, and each dispatch method walks the matching list and queues one work item per listener.
 * The work item carries the call in an EventHolder, which PostSingleEvent unpacks on a pool
 * thread. All list access goes through synchronized methods that lock the instance, so a dispatch
 * sees a stable list while the callbacks run later and in no set order; OnMessageLoggedDirect is
 * the one path that calls listeners synchronously.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using StatusInfo = com.calranix.api.StatusInfo;
using TransactionResult = com.calranix.api.TransactionResult;

namespace com.calranix.api
{
    /// <summary>
    /// Implements four of the listener interfaces itself, so it can be handed to code that expects
    /// a single listener and forward each call to all of its own listeners. Its ReportResult method
    /// matches Events.ReportResult, but the class does not declare that interface.
    /// </summary>
    internal sealed class EventHandler : Events.Required, Events.Status, Events.Log, Events.PendingResults
    {
        /// <summary>
        /// Each list holds distinct listeners in registration order. Duplicates are rejected
        /// through Contains, which compares with the listener's Equals.
        /// </summary>
        private readonly List<Events.Required> requiredList = new List<Events.Required>();
        private readonly List<Events.Status> statusList = new List<Events.Status>();
        private readonly List<Events.Log> logList = new List<Events.Log>();
        private readonly List<Events.PendingResults> pendingList = new List<Events.PendingResults>();
        private readonly List<Events.ReportResult> reportList = new List<Events.ReportResult>();

        /// <summary>
        /// Created eagerly when the type initializes. The constructor is private, so this field is
        /// the only instance.
        /// </summary>
        private static readonly EventHandler Instance = new EventHandler();

        private EventHandler()
        {
            // This changes the limits of the process-wide thread pool that the dispatch methods
            // queue onto, not a pool owned by this class: 50 worker threads and 10 I/O completion
            // threads. It runs once, when Instance is built. The returned bool is ignored, so a
            // rejected request leaves the limits unchanged without notice.
            ThreadPool.SetMaxThreads(50, 10);
        }

        /// <summary>
        /// On a static method, Synchronized locks the type rather than an instance. It only returns
        /// the already created field.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static EventHandler GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// Carries one callback's target and arguments through the single state parameter of
        /// QueueUserWorkItem. The slots mean different things for each kind, so PostSingleEvent
        /// must cast them to exactly the types the matching dispatch method stored.
        /// </summary>
        private class EventHolder
        {
            public WhatToPost ToPost { get; private set; }
            public Object Sender { get; private set; }
            public Object Arg1 { get; private set; }
            public Object Arg2 { get; private set; }
            public Object Arg3 { get; private set; }
            public Object Arg4 { get; private set; }

            public EventHolder(WhatToPost whatToPost, Object sender, Object arg1, Object arg2)
            {
                ToPost = whatToPost;
                Sender = sender;
                Arg1 = arg1;
                Arg2 = arg2;
            }

            /// <summary>
            /// Used only for the report kind, which needs four arguments.
            /// </summary>
            public EventHolder(WhatToPost whatToPost, Object sender, Object arg1, Object arg2, Object arg3,
                Object arg4)
                : this(whatToPost, sender, arg1, arg2)
            {
                Arg3 = arg3;
                Arg4 = arg4;
            }
        }

        /// <summary>
        /// Each member selects one callback in PostSingleEvent. PReportReady targets
        /// Events.ReportResult, not Events.PendingResults.
        /// </summary>
        private enum WhatToPost
        {
            RSignatureRequired,
            REndOfTransaction,
            RDeviceDiscovery,
            SConnectionStatusChanged,
            SCurrentTransactionStatus,
            LDeviceLogsReady,
            LOnMessageLogged,
            PPendingResult,
            PResultReady,
            PReportReady
        };

        /// <summary>
        /// Runs on a pool thread without the instance lock, so it can overlap with registration
        /// changes and with other callbacks. Nothing here catches an exception thrown by a
        /// listener.
        /// </summary>
        private static void PostSingleEvent(object obj)
        {
            EventHolder holder = (EventHolder) obj;
            switch (holder.ToPost)
            {
                case WhatToPost.RSignatureRequired:
                    ((Events.Required) holder.Sender).SignatureRequired((SignatureRequest) holder.Arg1, (Device) holder.Arg2);
                    break;

                case WhatToPost.REndOfTransaction:
                    ((Events.Required) holder.Sender).EndOfTransaction((TransactionResult) holder.Arg1, (Device) holder.Arg2);
                    break;

                case WhatToPost.RDeviceDiscovery:
                    ((Events.Required) holder.Sender).DeviceDiscoveryFinished((List<Device>) holder.Arg1);
                    break;

                case WhatToPost.SConnectionStatusChanged:
                    ((Events.Status) holder.Sender).ConnectionStatusChanged((ConnectionStatus) holder.Arg1, (Device) holder.Arg2);
                    break;

                case WhatToPost.SCurrentTransactionStatus:
                    ((Events.Status) holder.Sender).CurrentTransactionStatus((StatusInfo) holder.Arg1, (Device) holder.Arg2);
                    break;

                case WhatToPost.LDeviceLogsReady:
                    ((Events.Log) holder.Sender).DeviceLogsReady((string) holder.Arg1, (Device) holder.Arg2);
                    break;

                case WhatToPost.LOnMessageLogged:
                    ((Events.Log) holder.Sender).OnMessageLogged((LogLevel) holder.Arg1, (string) holder.Arg2);
                    break;

                // Only the device is passed: the dispatch stores it in Arg2 and leaves Arg1 null.
                case WhatToPost.PPendingResult:
                    ((Events.PendingResults) holder.Sender).PendingTransactionResult((Device) holder.Arg2);
                    break;

                case WhatToPost.PResultReady:
                    ((Events.PendingResults) holder.Sender).TransactionResultReady((TransactionResult) holder.Arg1,
                        (Device) holder.Arg2);
                    break;

                case WhatToPost.PReportReady:
                    ((Events.ReportResult) holder.Sender).ReportResult((TypeOfResult) holder.Arg1, (string) holder.Arg2,
                        (DeviceStatus) holder.Arg3, (Device) holder.Arg4);
                    break;

                // Reached only for a value outside the enum's named members, in which case no
                // listener is called.
                default:
                    return;
            }
        }

        /// <summary>
        /// Returns false without changes if an equal listener is already present, otherwise appends
        /// it and returns true. One object may sit in several lists if it implements several
        /// interfaces.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool RegisterEvents(Events.Required listener)
        {
            if (requiredList.Contains(listener))
            {
                return false;
            }
            requiredList.Add(listener);

            return true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool RegisterEvents(Events.Status listener)
        {
            if (statusList.Contains(listener))
            {
                return false;
            }
            statusList.Add(listener);

            return true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool RegisterEvents(Events.Log listener)
        {
            if (logList.Contains(listener))
            {
                return false;
            }
            logList.Add(listener);

            return true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool RegisterEvents(Events.PendingResults listener)
        {
            if (pendingList.Contains(listener))
            {
                return false;
            }
            pendingList.Add(listener);

            return true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool RegisterEvents(Events.ReportResult listener)
        {
            if (reportList.Contains(listener))
            {
                return false;
            }
            reportList.Add(listener);

            return true;
        }

        /// <summary>
        /// Removes the first equal listener and returns false if none was registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool UnregisterEvents(Events.Required listener)
        {
            return requiredList.Remove(listener);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool UnregisterEvents(Events.Status listener)
        {
            return statusList.Remove(listener);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool UnregisterEvents(Events.Log listener)
        {
            return logList.Remove(listener);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool UnregisterEvents(Events.PendingResults listener)
        {
            return pendingList.Remove(listener);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool UnregisterEvents(Events.ReportResult listener)
        {
            return reportList.Remove(listener);
        }

        /// <summary>
        /// Queues one work item per listener while holding the lock, then returns without waiting
        /// for any of them. No listeners means nothing is queued. Each listener gets the same
        /// request and device objects, and pool threads may run the listeners concurrently and out
        /// of order, so a later event can reach a listener before an earlier one.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SignatureRequired(SignatureRequest request, Device device)
        {
            foreach (Events.Required r in requiredList)
            {
                ThreadPool.QueueUserWorkItem(PostSingleEvent,
                    new EventHolder(WhatToPost.RSignatureRequired, r, request, device));
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void EndOfTransaction(TransactionResult result, Device device)
        {
            foreach (Events.Required r in requiredList)
            {
                ThreadPool.QueueUserWorkItem(PostSingleEvent,
                    new EventHolder(WhatToPost.REndOfTransaction, r, result, device));
            }
        }

        /// <summary>
        /// The second slot is null because this callback takes only the list. Every listener
        /// receives the same list instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void DeviceDiscoveryFinished(List<Device> devices)
        {
            foreach (Events.Required r in requiredList)
            {
                ThreadPool.QueueUserWorkItem(PostSingleEvent,
                    new EventHolder(WhatToPost.RDeviceDiscovery, r, devices, null));
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ConnectionStatusChanged(ConnectionStatus status, Device device)
        {
            foreach (Events.Status s in statusList)
            {
                ThreadPool.QueueUserWorkItem(PostSingleEvent,
                    new EventHolder(WhatToPost.SConnectionStatusChanged, s, status, device));
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CurrentTransactionStatus(StatusInfo info, Device device)
        {
            foreach (Events.Status s in statusList)
            {
                ThreadPool.QueueUserWorkItem(PostSingleEvent,
                    new EventHolder(WhatToPost.SCurrentTransactionStatus, s, info, device));
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void DeviceLogsReady(string logs, Device device)
        {
            foreach (Events.Log l in logList)
            {
                ThreadPool.QueueUserWorkItem(PostSingleEvent,
                    new EventHolder(WhatToPost.LDeviceLogsReady, l, logs, device));
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void OnMessageLogged(LogLevel level, string message)
        {
            foreach (Events.Log l in logList)
            {
                ThreadPool.QueueUserWorkItem(PostSingleEvent,
                    new EventHolder(WhatToPost.LOnMessageLogged, l, level, message));
            }
        }

        /// <summary>
        /// Arg1 is left null; PostSingleEvent reads only the device from Arg2.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void PendingTransactionResult(Device device)
        {
            foreach (Events.PendingResults p in pendingList)
            {
                ThreadPool.QueueUserWorkItem(PostSingleEvent,
                    new EventHolder(WhatToPost.PPendingResult, p, null, device));
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void TransactionResultReady(TransactionResult transactionResult, Device device)
        {
            foreach (Events.PendingResults p in pendingList)
            {
                ThreadPool.QueueUserWorkItem(PostSingleEvent,
                    new EventHolder(WhatToPost.PResultReady, p, transactionResult, device));
            }
        }

        /// <summary>
        /// Uses the six-argument holder, since the report callback takes four values.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ReportResult(TypeOfResult type, string report, DeviceStatus status, Device device)
        {
            foreach (Events.ReportResult r in reportList)
            {
                ThreadPool.QueueUserWorkItem(PostSingleEvent,
                    new EventHolder(WhatToPost.PReportReady, r, type, report, status, device));
            }
        }

        /// <summary>
        /// Unlike the other dispatch methods, this calls each listener in list order on the
        /// caller's thread while the lock is held. It returns only after all of them finish, and an
        /// exception from one listener stops the loop and reaches the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void OnMessageLoggedDirect(LogLevel level, string message)
        {
            foreach (Events.Log l in logList)
            {
                l.OnMessageLogged(level, message);
            }
        }
    }
}
