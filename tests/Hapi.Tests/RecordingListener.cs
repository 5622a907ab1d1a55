using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using com.calranix.api;

namespace Hapi.Tests
{
    /// <summary>
    /// A point-of-sale program's listeners: records every event the SDK raises, in order, and lets
    /// a test wait for one.
    /// </summary>
    internal sealed class RecordingListener : Events.Required, Events.Status, Events.Log, Events.PendingResults, Events.ReportResult
    {
        private readonly List<KeyValuePair<string, object>> events = new List<KeyValuePair<string, object>>();

        /// <summary>Called on SignatureRequired, after the event is recorded.</summary>
        public Action<SignatureRequest> OnSignature;

        public T WaitFor<T>(string kind, Func<T, bool> match = null, int timeoutMs = 60000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (events)
            {
                while (true)
                {
                    foreach (KeyValuePair<string, object> e in events)
                    {
                        if (e.Key == kind && (match == null || match((T) e.Value)))
                        {
                            return (T) e.Value;
                        }
                    }
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        throw new TimeoutException("No " + kind + " event; saw: " + string.Join("\n", events.Select(x => x.Key + " " + x.Value)));
                    }
                    Monitor.Wait(events, left);
                }
            }
        }

        public List<T> All<T>(string kind)
        {
            lock (events)
            {
                return events.Where(e => e.Key == kind).Select(e => (T) e.Value).ToList();
            }
        }

        public void Clear()
        {
            lock (events)
            {
                events.Clear();
            }
        }

        private void Add(string kind, object value)
        {
            lock (events)
            {
                events.Add(new KeyValuePair<string, object>(kind, value));
                Monitor.PulseAll(events);
            }
        }

        public void SignatureRequired(SignatureRequest request, Device device)
        {
            Add("Signature", request);
            OnSignature?.Invoke(request);
        }

        public void EndOfTransaction(TransactionResult result, Device device) { Add("End", result); }
        public void DeviceDiscoveryFinished(List<Device> devices) { Add("Devices", devices); }
        public void ConnectionStatusChanged(ConnectionStatus status, Device device) { Add("Connection", status); }
        public void CurrentTransactionStatus(StatusInfo info, Device device) { Add("TransactionStatus", info); }
        public void DeviceLogsReady(string logs, Device device) { Add("DeviceLogs", logs); }
        public void OnMessageLogged(LogLevel level, string message) { Add("Log", message); }
        public void PendingTransactionResult(Device device) { Add("Pending", device); }
        public void TransactionResultReady(TransactionResult transactionResult, Device device) { Add("Ready", transactionResult); }
        public void ReportResult(TypeOfResult type, string report, DeviceStatus status, Device device) { Add("Report", Tuple.Create(type, report, status)); }
    }
}
