// Stand-in for 32feet.NET (InTheHand.Net), used because the real library and a Bluetooth radio
// are not available here. Its radio is the loopback network.
using System;
using System.Globalization;

namespace InTheHand.Net {

    /// <summary>A 48-bit Bluetooth device address.</summary>
    public sealed class BluetoothAddress {
        private readonly ulong value;

        private BluetoothAddress(ulong value) {
            this.value = value;
        }

        /// <summary>
        /// Accepts 12 hex digits ("001122AABBCC") or six colon-separated pairs
        /// ("00:11:22:AA:BB:CC"), in either case.
        /// </summary>
        public static BluetoothAddress Parse(string s) {
            if (s == null) {
                throw new ArgumentNullException(nameof(s));
            }
            string digits = s;
            if (s.Length == 17) {
                for (int i = 2; i < 17; i += 3) {
                    if (s[i] != ':') {
                        throw new FormatException("Not a Bluetooth address: " + s);
                    }
                }
                digits = s.Replace(":", "");
            }
            if (digits.Length != 12) {
                throw new FormatException("Not a Bluetooth address: " + s);
            }
            foreach (char c in digits) {
                if (!Uri.IsHexDigit(c)) {
                    throw new FormatException("Not a Bluetooth address: " + s);
                }
            }
            return new BluetoothAddress(ulong.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }

        public override bool Equals(object obj) {
            return obj is BluetoothAddress other && other.value == this.value;
        }

        public override int GetHashCode() {
            return this.value.GetHashCode();
        }

        /// <summary>12 upper-case hex digits, no separators.</summary>
        public override string ToString() {
            return this.value.ToString("X12", CultureInfo.InvariantCulture);
        }
    }
}
