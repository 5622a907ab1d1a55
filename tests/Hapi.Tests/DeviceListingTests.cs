using System.Collections.Generic;
using System.Linq;
using System.Management;
using com.calranix.api;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using Xunit;

namespace Hapi.Tests
{
    public class DeviceListingTests
    {
        [Fact]
        public void BluetoothListsEveryReaderInRange()
        {
            BluetoothAddress first = BluetoothAddress.Parse("0011223344C1");
            BluetoothAddress second = BluetoothAddress.Parse("0011223344C2");
            BluetoothRadio.PutInRange("PINPAD C1", first, 9);
            BluetoothRadio.PutInRange("PINPAD C2", second, 9, paired: false);
            try
            {
                using (Session session = new Session(null))
                {
                    session.Hapi.ListDevices(ConnectionMethod.BLUETOOTH);

                    List<Device> devices = session.Listener.WaitFor<List<Device>>("Devices");
                    Assert.Equal(new[] { "0011223344C1 PINPAD C1", "0011223344C2 PINPAD C2" },
                        devices.Select(d => d.Address + " " + d.Name).OrderBy(s => s));
                    Assert.All(devices, d => Assert.Equal(ConnectionMethod.BLUETOOTH, d.ConnectionMethod));
                }
            }
            finally
            {
                BluetoothRadio.TakeOutOfRange(first);
                BluetoothRadio.TakeOutOfRange(second);
            }
        }

        [Fact]
        public void UsbListsPluggedReadersOnly()
        {
            PnPEntities.Plug("PINPAD (COM7)");
            PnPEntities.Plug("USB Optical Mouse");
            try
            {
                using (Session session = new Session(null))
                {
                    session.Hapi.ListDevices(ConnectionMethod.USB);

                    Device device = Assert.Single(session.Listener.WaitFor<List<Device>>("Devices"));
                    Assert.Equal("PINPAD (COM7)", device.Name);
                    Assert.Equal("COM7", device.Port);
                    Assert.Equal(ConnectionMethod.USB, device.ConnectionMethod);
                }
            }
            finally
            {
                PnPEntities.Unplug("PINPAD (COM7)");
                PnPEntities.Unplug("USB Optical Mouse");
            }
        }

        [Fact]
        public void SerialListsOneDevicePerPort()
        {
            using (Session session = new Session(null))
            {
                session.Hapi.ListDevices(ConnectionMethod.SERIAL);

                List<Device> devices = session.Listener.WaitFor<List<Device>>("Devices");
                Assert.Equal(System.IO.Ports.SerialPort.GetPortNames(), devices.Select(d => d.Port));
                Assert.All(devices, d => Assert.Equal(ConnectionMethod.SERIAL, d.ConnectionMethod));
            }
        }
    }
}
