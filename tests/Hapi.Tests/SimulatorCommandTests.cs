using System;
using System.Linq;
using System.Threading;
using com.calranix.api;
using Xunit;

namespace Hapi.Tests
{
    /// <summary>
    /// Connection, commands, reports and logs through Hapi on the SDK's built-in simulator.
    /// </summary>
    public class SimulatorCommandTests
    {
        [Fact]
        public void ConnectReportsInitializingConnectedThenDisconnected()
        {
            using (Session session = new Session(new Device("Simulator", "SIMULATOR", "", ConnectionMethod.SIMULATOR, 30)))
            {
                Assert.False(session.Hapi.Connect(null));
                session.Connect();
                var statuses = session.Listener.All<ConnectionStatus>("Connection");
                Assert.True(statuses.IndexOf(ConnectionStatus.Initializing) < statuses.IndexOf(ConnectionStatus.Connected));

                // Connecting again to the connected device only reports Connected once more.
                session.Listener.Clear();
                Assert.True(session.Hapi.Connect(session.Device));
                session.Listener.WaitFor<ConnectionStatus>("Connection", s => s == ConnectionStatus.Connected, 5000);
                Assert.True(session.Hapi.Disconnect());
                session.Listener.WaitFor<ConnectionStatus>("Connection", s => s == ConnectionStatus.Disconnected);
                Assert.DoesNotContain(ConnectionStatus.Initializing, session.Listener.All<ConnectionStatus>("Connection"));
            }
        }

        [Fact]
        public void GetStatusReportsTheDeviceStatusAndSetParameterRenamesTheDevice()
        {
            using (Session session = Session.Simulator())
            {
                Assert.False(session.Hapi.GetReport("", session.Device));
                Assert.True(session.Hapi.GetStatus());
                var report = session.Listener.WaitFor<Tuple<TypeOfResult, string, DeviceStatus>>("Report");
                Assert.Equal(TypeOfResult.STATUS, report.Item1);
                Assert.Equal("100200300400", report.Item3.SerialNumber);
                Assert.Equal("SIMULATR", report.Item3.ApplicationName);

                session.WaitIdle();
                Assert.True(session.Hapi.SetParameter(DeviceParameter.BluetoothName, "Till 2"));
                Assert.Equal("Till 2", session.Device.Name);
            }
        }

        [Fact]
        public void SetLogLevelIsStoredAndSentAndDeviceLogsArrive()
        {
            using (Session session = Session.Simulator())
            {
                try
                {
                    Assert.True(session.Hapi.SetLogLevel(LogLevel.Full));
                    Assert.Equal(LogLevel.Full, HapiManager.GetLogLevel());
                    session.WaitIdle();
                    Assert.True(session.Hapi.GetDeviceLogs());
                    Assert.Contains("no errors logged", session.Listener.WaitFor<string>("DeviceLogs"));
                    Assert.Contains(SimulatorSaleTests.SimulatorReads(session), data => data.Contains("L000"));
                    Assert.Contains(session.Listener.All<string>("Log"), l => l.Contains("Simulator write: "));
                }
                finally
                {
                    session.Hapi.SetLogLevel(LogLevel.Info, null);
                }
            }
        }

        [Fact]
        public void InTransactionWhileASaleIsInFlightAndTheVersionIsTheAssemblys()
        {
            using (Session session = Session.Simulator())
            {
                Assert.Equal(typeof(com.calranix.api.Hapi).Assembly.GetName().Version, HapiManager.GetSdkVersion());
                Assert.StartsWith(session.Hapi.Version, HapiManager.GetSdkVersion().ToString());
                Assert.False(HapiManager.InTransaction());
                Assert.True(session.Hapi.Sale(new System.Numerics.BigInteger(1250), Currency.GBP));
                Assert.True(HapiManager.InTransaction());
                session.Listener.WaitFor<TransactionResult>("End");
                session.WaitIdle();
            }
        }
    }
}
