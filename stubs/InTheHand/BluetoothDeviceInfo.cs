// Stand-in for 32feet.NET (InTheHand.Net), used because the real library and a Bluetooth radio
// are not available here. Its radio is the loopback network.
namespace InTheHand.Net.Bluetooth {

    /// <summary>A device seen by discovery. Authenticated means it was put in range as paired.</summary>
    public sealed class BluetoothDeviceInfo {
        internal BluetoothDeviceInfo(string deviceName, BluetoothAddress deviceAddress, bool authenticated) {
            this.DeviceName = deviceName;
            this.DeviceAddress = deviceAddress;
            this.Authenticated = authenticated;
        }

        public string DeviceName { get; }

        public BluetoothAddress DeviceAddress { get; }

        public bool Authenticated { get; }
    }
}
