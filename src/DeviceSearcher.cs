using System;
using System.Collections.Generic;
using System.Management;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace com.calranix.api
{
    /// <summary>
    /// Lists the card readers reachable by each connection method.
    /// </summary>
    internal static class DeviceSearcher
    {
        public static List<Device> FindBtDevices(bool onlyPaired)
        {
            List<Device> devices = new List<Device>();
            using (BluetoothClient client = new BluetoothClient())
            {
                IEnumerable<BluetoothDeviceInfo> found = onlyPaired ? client.PairedDevices : client.DiscoverDevices();
                foreach (BluetoothDeviceInfo info in found)
                {
                    devices.Add(new Device(info.DeviceName, info.DeviceAddress.ToString(), "", ConnectionMethod.BLUETOOTH, 0));
                }
            }
            return devices;
        }

        public static List<Device> ListComPorts()
        {
            List<Device> devices = new List<Device>();
            foreach (string port in System.IO.Ports.SerialPort.GetPortNames())
            {
                devices.Add(new Device(port, port, port, ConnectionMethod.SERIAL, 0));
            }
            return devices;
        }

        /// <summary>
        /// Readers show as PnP entities named like "DATECS ... (COM7)"; the port is read from the
        /// brackets as PCHardwareMonitor does.
        /// </summary>
        public static List<Device> FindUsbDevices()
        {
            List<Device> devices = new List<Device>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity"))
            {
                foreach (ManagementObject entity in searcher.Get())
                {
                    string name = Convert.ToString(entity["Name"]);
                    string upper = name.ToUpper();
                    int s = upper.IndexOf("(COM");
                    int e = s >= 0 ? upper.IndexOf(")", s) : -1;
                    if ((upper.Contains("DATECS") || upper.Contains("PINPAD")) && e > s)
                    {
                        string port = upper.Substring(s + 1, e - s - 1);
                        devices.Add(new Device(name, port, port, ConnectionMethod.USB, 0));
                    }
                }
            }
            return devices;
        }
    }
}
