using System;
using System.Numerics;
using System.Threading;
using com.calranix.api;
using Xunit;

namespace Hapi.Tests
{
    public class HapiFactoryTests
    {
        [Fact]
        public void GetAsyncInterfaceRegistersTheRequiredListener()
        {
            RecordingListener listener = new RecordingListener();
            com.calranix.api.Hapi hapi = HapiFactory.GetAsyncInterface(listener);
            Assert.NotNull(hapi);
            Assert.False(hapi.AddRequiredEventHandler(listener));
            Assert.True(hapi.RemoveRequiredEventHandler(listener));
        }

        [Fact]
        public void ListenersCanComeAndGoWhileEventsArePosted()
        {
            RecordingListener listener = new RecordingListener();
            com.calranix.api.Hapi hapi = HapiFactory.GetAsyncInterface(listener);
            Exception failure = null;
            Thread poster = new Thread(() =>
            {
                try
                {
                    for (int i = 0; i < 20000; i++)
                    {
                        com.calranix.api.EventHandler.GetInstance().EndOfTransaction(null, null);
                        com.calranix.api.EventHandler.GetInstance().ReportResult(TypeOfResult.STATUS, null, null, null);
                    }
                }
                catch (Exception e)
                {
                    failure = e;
                }
            });
            poster.Start();
            while (poster.IsAlive)
            {
                RecordingListener other = new RecordingListener();
                hapi.AddRequiredEventHandler(other);
                hapi.AddPendingReportEventHandler(other);
                hapi.RemoveRequiredEventHandler(other);
                hapi.RemovePendingReportEventHandler(other);
            }
            hapi.RemoveRequiredEventHandler(listener);
            Assert.Null(failure);
        }

        [Fact]
        public void RemovedListenersStopGettingEvents()
        {
            using (Session session = Session.Simulator())
            {
                RecordingListener removed = new RecordingListener();
                Assert.True(session.Hapi.AddStatusNotificationEventHandler(removed));
                Assert.False(session.Hapi.AddStatusNotificationEventHandler(removed));
                Assert.True(session.Hapi.AddRequiredEventHandler(removed));
                Assert.True(session.Hapi.RemoveStatusNotificationEventHandler(removed));
                Assert.True(session.Hapi.RemoveRequiredEventHandler(removed));

                Assert.True(session.Hapi.Sale(new BigInteger(1250), Currency.GBP));
                session.Listener.WaitFor<TransactionResult>("End");
                Assert.NotEmpty(session.Listener.All<StatusInfo>("TransactionStatus"));
                Assert.Empty(removed.All<StatusInfo>("TransactionStatus"));
                Assert.Empty(removed.All<TransactionResult>("End"));
            }
        }
    }
}
