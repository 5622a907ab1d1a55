// Stand-in for 32feet.NET (InTheHand.Net), used because the real library and a Bluetooth radio
// are not available here. Its radio is the loopback network.
using System;

namespace InTheHand.Net.Bluetooth {

    public static class BluetoothService {
        /// <summary>Serial Port Profile (SPP) service class UUID.</summary>
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }
}
