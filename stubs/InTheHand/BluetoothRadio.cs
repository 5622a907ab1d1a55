// Stand-in for 32feet.NET (InTheHand.Net), used because the real library and a Bluetooth radio
// are not available here. Its radio is the loopback network.
using System;
using System.Collections.Generic;

namespace InTheHand.Net.Bluetooth {

    public enum RadioMode {
        PowerOff,
        Connectable,
        Discoverable
    }

    /// <summary>
    /// The local radio. It is always present and Connectable. A device is "in range" only after a
    /// test calls PutInRange; connecting to it opens TCP to 127.0.0.1 on the device's port.
    /// </summary>
    public sealed class BluetoothRadio {
        private static readonly BluetoothRadio primary = new BluetoothRadio();
        private static readonly object gate = new object();
        private static readonly Dictionary<BluetoothAddress, InRangeDevice> inRange =
            new Dictionary<BluetoothAddress, InRangeDevice>();

        private BluetoothRadio() {
        }

        public static BluetoothRadio PrimaryRadio {
            get { return primary; }
        }

        public RadioMode Mode {
            get { return RadioMode.Connectable; }
        }

        /// <summary>
        /// Stand-in only. Makes a device visible at the address, reached over TCP at
        /// 127.0.0.1:tcpPort. Putting the same address in range again replaces the earlier entry.
        /// </summary>
        public static void PutInRange(string name, BluetoothAddress address, int tcpPort, bool paired = true) {
            if (address == null) {
                throw new ArgumentNullException(nameof(address));
            }
            if (tcpPort < 1 || tcpPort > 65535) {
                throw new ArgumentOutOfRangeException(nameof(tcpPort));
            }
            lock (gate) {
                inRange[address] = new InRangeDevice(name, address, tcpPort, paired);
            }
        }

        /// <summary>Stand-in only. An address that is not in range is ignored.</summary>
        public static void TakeOutOfRange(BluetoothAddress address) {
            if (address == null) {
                throw new ArgumentNullException(nameof(address));
            }
            lock (gate) {
                inRange.Remove(address);
            }
        }

        internal static InRangeDevice Find(BluetoothAddress address) {
            lock (gate) {
                return address != null && inRange.TryGetValue(address, out InRangeDevice d) ? d : null;
            }
        }

        internal static List<InRangeDevice> Snapshot() {
            lock (gate) {
                return new List<InRangeDevice>(inRange.Values);
            }
        }
    }

    internal sealed class InRangeDevice {
        internal readonly string Name;
        internal readonly BluetoothAddress Address;
        internal readonly int TcpPort;
        internal readonly bool Paired;

        internal InRangeDevice(string name, BluetoothAddress address, int tcpPort, bool paired) {
            this.Name = name;
            this.Address = address;
            this.TcpPort = tcpPort;
            this.Paired = paired;
        }
    }
}
