// Stand-in for 32feet.NET (InTheHand.Net), used because the real library and a Bluetooth radio
// are not available here. Its radio is the loopback network.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net.Sockets {

    /// <summary>
    /// An RFCOMM client. Connect opens a TCP connection to 127.0.0.1 on the port of the device
    /// put in range at that address; the service argument is not checked.
    /// </summary>
    public sealed class BluetoothClient : IDisposable {
        private TcpClient tcp;
        private bool disposed;

        /// <summary>The connected socket, or null before Connect.</summary>
        public Socket Client {
            get { return this.tcp?.Client; }
        }

        public bool Connected {
            get { return this.tcp != null && this.tcp.Connected; }
        }

        /// <summary>
        /// Blocks until connected. Throws SocketException if the address is not in range or
        /// nothing accepts on its port.
        /// </summary>
        public void Connect(BluetoothAddress address, Guid service) {
            if (address == null) {
                throw new ArgumentNullException(nameof(address));
            }
            ObjectDisposedException.ThrowIf(this.disposed, this);
            InRangeDevice device = BluetoothRadio.Find(address);
            if (device == null) {
                throw new SocketException((int)SocketError.HostDown);
            }
            TcpClient client = new TcpClient();
            try {
                client.Connect(IPAddress.Loopback, device.TcpPort);
            } catch {
                client.Dispose();
                throw;
            }
            this.tcp?.Dispose();
            this.tcp = client;
        }

        /// <summary>Throws InvalidOperationException when not connected.</summary>
        public NetworkStream GetStream() {
            ObjectDisposedException.ThrowIf(this.disposed, this);
            if (this.tcp == null) {
                throw new InvalidOperationException("Not connected.");
            }
            return this.tcp.GetStream();
        }

        /// <summary>All devices currently in range.</summary>
        public IReadOnlyCollection<BluetoothDeviceInfo> DiscoverDevices() {
            List<BluetoothDeviceInfo> found = new List<BluetoothDeviceInfo>();
            foreach (InRangeDevice d in BluetoothRadio.Snapshot()) {
                found.Add(new BluetoothDeviceInfo(d.Name, d.Address, d.Paired));
            }
            return found;
        }

        /// <summary>Devices in range that were put there as paired.</summary>
        public IEnumerable<BluetoothDeviceInfo> PairedDevices {
            get {
                List<BluetoothDeviceInfo> paired = new List<BluetoothDeviceInfo>();
                foreach (InRangeDevice d in BluetoothRadio.Snapshot()) {
                    if (d.Paired) {
                        paired.Add(new BluetoothDeviceInfo(d.Name, d.Address, true));
                    }
                }
                return paired;
            }
        }

        public void Close() {
            Dispose();
        }

        public void Dispose() {
            this.disposed = true;
            this.tcp?.Dispose();
            this.tcp = null;
        }
    }
}
