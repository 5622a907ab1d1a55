using System.Management;
using com.calranix.api;
using Xunit;

namespace Hapi.Tests
{
    public class HardwareMonitorTests
    {
        [Fact]
        public void UnplugOnTheActivePortDisconnectsOnlyWhileMonitoring()
        {
            using (TerminalStandIn terminal = new TerminalStandIn("PINPAD (COM7)", "0011223344D1", "COM7"))
            using (Session session = new Session(terminal.Device))
            {
                session.Connect();
                try
                {
                    session.Hapi.StopMonitoringConnections();
                    PnPEntities.Plug("PINPAD (COM7)");
                    PnPEntities.Unplug("PINPAD (COM7)");
                    Assert.Equal(ConnectionStatus.Connected, HapiManager.GetConnectionManager().ActiveConnection.ConnectionStatus);
                }
                finally
                {
                    session.Hapi.StartMonitoringConnections();
                }
                Assert.DoesNotContain(ConnectionStatus.Disconnected, session.Listener.All<ConnectionStatus>("Connection"));

                PnPEntities.Plug("PINPAD (COM7)");
                PnPEntities.Unplug("PINPAD (COM7)");
                session.Listener.WaitFor<ConnectionStatus>("Connection", s => s == ConnectionStatus.Disconnected);
            }
        }
    }
}
