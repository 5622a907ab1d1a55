using System;
using System.Threading;
using com.calranix.api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hapi.Tests
{
    /// <summary>
    /// The SDK as a point-of-sale program sets it up: all listeners registered, the default shared
    /// secret set, and connected to the given device once the reader's init exchange is over.
    /// Disconnects and unregisters on dispose, since the SDK's connection manager is process-wide.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        public const string SimulatorSecret = "0102030405060708091011121314151617181920212223242526272829303132";

        public readonly RecordingListener Listener = new RecordingListener();
        public readonly com.calranix.api.Hapi Hapi;
        public readonly Device Device;

        public Session(Device device, string secret = SimulatorSecret)
        {
            Device = device;
            Hapi = HapiFactory.GetAsyncInterface(Listener).DefaultSharedSecret(secret);
            Hapi.AddStatusNotificationEventHandler(Listener);
            Hapi.AddLogEventHandler(Listener);
            Hapi.AddPendingResultsEventHandler(Listener);
            Hapi.AddPendingReportEventHandler(Listener);
        }

        public static Session Simulator(string secret = SimulatorSecret)
        {
            Session session = new Session(new Device("Simulator", "SIMULATOR", "", ConnectionMethod.SIMULATOR, 30), secret);
            session.Connect();
            return session;
        }

        public void Connect()
        {
            Assert.True(Hapi.Connect(Device));
            Listener.WaitFor<ConnectionStatus>("Connection", s => s == ConnectionStatus.Connected);
            WaitIdle();
        }

        /// <summary>Waits until no request/response exchange is open.</summary>
        public void WaitIdle()
        {
            DateTime end = DateTime.UtcNow.AddSeconds(60);
            while (HapiManager.InTransaction() && DateTime.UtcNow < end)
            {
                Thread.Sleep(20);
            }
            Assert.False(HapiManager.InTransaction());
        }

        public void Dispose()
        {
            Hapi.Disconnect(Device);
            Hapi.RemoveRequiredEventHandler(Listener);
            Hapi.RemoveStatusNotificationEventHandler(Listener);
            Hapi.RemoveLogEventHandler(Listener);
            Hapi.RemovePendingResultsEventHandler(Listener);
            Hapi.RemovePendingReportEventHandler(Listener);
        }
    }
}
