/*
 * Desktop connection manager with a single eagerly created instance. It builds USB, serial and
 * Bluetooth connections, and reports that HTTPS is not implemented by throwing. Devices are listed
 * per connection method, either synchronously or on a background thread that hands its list to
 * EventHandler.DeviceDiscoveryFinished. Hardware change detection comes from the shared
 * PCHardwareMonitor, which is bound back to this manager, and readiness checks look at the
 * Bluetooth radio.
 */
using InTheHand.Net.Bluetooth;
using System;
using System.Collections.Generic;
using System.Threading;

namespace com.calranix.api {

    internal sealed class PcConnectionManager : ConnectionManager {
        /// <summary>
        /// Built during static initialization; with the constructor private, this field is the only
        /// instance.
        /// </summary>
        private static PcConnectionManager INSTANCE = new PcConnectionManager();

        private PcConnectionManager() {
        }

        public static PcConnectionManager Instance {
            get { return INSTANCE; }
        }

        protected override Connection GetUsbConnection(Device device, Connection.Mode mode) {
            return new UsbConnection(device, mode);
        }

        protected override Connection GetSerialConnection(Device device, Connection.Mode mode) {
            return new SerialConnection(device, mode);
        }

        protected override Connection GetBluetoothConnection(Device device, Connection.Mode mode) {
            return new BluetoothConnection(device, mode);
        }

        protected override Connection GetHttpsConnection(Device device, Connection.Mode mode) {
            throw new NotImplementedException("Https connection has not been implemented");
        }

        public override List<Device> ListDevices(ConnectionMethod connectionMethod) {
            switch (connectionMethod) {
                case ConnectionMethod.BLUETOOTH:
                    return DeviceSearcher.FindBtDevices(true);
                case ConnectionMethod.SERIAL:
                    return DeviceSearcher.ListComPorts();
                case ConnectionMethod.USB:
                    return DeviceSearcher.FindUsbDevices();
                // Any other method, such as SIMULATOR, yields an empty list rather than an error.
                default:
                    return new List<Device>();
            }
        }

        public override void ListDevicesAsync(ConnectionMethod method) {
            if (method == ConnectionMethod.BLUETOOTH) {
                // The asynchronous Bluetooth search passes false for onlyPaired, while the
                // synchronous ListDevices passes true, so the two paths can return different
                // devices.
                new Thread(() => StartSearch(false)) {
                    Name = "Searching thread",
                    IsBackground = true
                }.Start();
            } else {
                new Thread(() => StartSearch(method)) {
                    Name = "Searching thread",
                    IsBackground = true
                }.Start();
            }
        }

        private void StartSearch(ConnectionMethod method) {
            EventHandler.GetInstance().DeviceDiscoveryFinished(ListDevices(method));
        }

        private void StartSearch(bool onlyPaired) {
            EventHandler.GetInstance().DeviceDiscoveryFinished(DeviceSearcher.FindBtDevices(onlyPaired));
        }

        protected override HardwareMonitor GetHardwareMonitor() {
            PCHardwareMonitor hardwareMonitor = PCHardwareMonitor.Instance;
            // Every call rebinds the one shared monitor to this manager before returning it.
            hardwareMonitor.SetupHardwareMonitor(this);
            return hardwareMonitor;
        }

        protected override bool IsHardwareReady(ConnectionMethod method) {
            switch (method) {
                case ConnectionMethod.BLUETOOTH:
                    // A null primary radio means no usable radio or stack; otherwise Bluetooth
                    // counts as ready unless the radio is powered off.
                    BluetoothRadio primaryRadio = BluetoothRadio.PrimaryRadio;
                    if (primaryRadio == null) {
                        // Written to the console, not through Logger, so EventHandler log
                        // listeners never see it.
                        Console.WriteLine("No radio hardware or unsupported software stack");
                        return false;
                    }
                    return primaryRadio.Mode != RadioMode.PowerOff;
                case ConnectionMethod.SIMULATOR:
                    return true;
                // USB and serial fall here, so this check reports them as not ready.
                default:
                    return false;
            }
        }
    }
}
