using System;

namespace com.calranix.api {
    /// <summary>
    /// Abstract class used to react to hardware changes (or emulate it). This class will react to hardware changes (usb plugged /
    /// bluetooth disconnected), involving more modularity that other previous solutions with a bit of overhead.
    /// </summary>
    internal abstract class HardwareMonitor {
        /// <summary>
        /// SetupHardwareMonitor must run before either detection method, because both dereference
        /// this field.
        /// </summary>
        private ConnectionManager ConnectionManager;

        /// <summary>
        /// Method to start the hardware detection
        /// </summary>
        public abstract void Start();

        /// <summary>
        /// Method to stop the hardware detection
        /// </summary>
        public abstract void Stop();

        /// <summary>
        /// Method to call object's instance variables
        /// </summary>
        /// <param name="connectionManager">an implementation of ConnectionManager for state management</param>
        public void SetupHardwareMonitor(ConnectionManager connectionManager) {
            ConnectionManager = connectionManager;
        }

        /// <summary>
        /// Inform hapi about a current active disconnect with an specific identifier. This identifier is unique and 
        /// platform specific
        /// </summary>
        /// <param name="connectionMethod">device connection method in which we should send the deviceChange 
        /// notification</param>
        /// <param name="identifier">address in which device can be identified</param>
        protected void disconnectDetected(ConnectionMethod connectionMethod, string identifier) {
            // ActiveConnection is read once, so the null check and the lock apply to the same
            // object even if it changes meanwhile.
            Connection activeConnection = ConnectionManager.ActiveConnection;
            if (activeConnection != null) {
                // Locking the connection keeps connect and disconnect notifications for it from
                // interleaving with other code that locks it.
                lock (activeConnection) {
                    Device device = activeConnection.Device;
                    if (connectionMethod == ConnectionMethod.BLUETOOTH) {
                        // Matching is by substring, so the identifier only has to appear somewhere
                        // in the address. Methods other than Bluetooth and USB are ignored.
                        if (device.Address != null && device.Address.Contains(identifier)) {
                            activeConnection.OnDisconnect();
                        }
                    } else if (connectionMethod == ConnectionMethod.USB) {
                        // For USB the port string is searched instead of the address.
                        if (device.Port != null && device.Port.Contains(identifier)) {
                            activeConnection.OnDisconnect();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inform hapi about a device detected
        /// </summary>
        /// <param name="connectionMethod">device connection method in which we should send the connectDetected</param>
        /// <param name="identifier">address in which device can be identified</param>
        protected void connectDetected(ConnectionMethod connectionMethod, string identifier) {
            Connection activeConnection = ConnectionManager.ActiveConnection;
            if (activeConnection != null) {
                lock (activeConnection) {
                    Device device = activeConnection.Device;
                    if (connectionMethod == ConnectionMethod.BLUETOOTH) {
                        // The same substring matching as disconnectDetected, but it raises
                        // OnConnect.
                        if (device.Address != null && device.Address.Contains(identifier)) {
                            activeConnection.OnConnect();
                        }
                    } else if (connectionMethod == ConnectionMethod.USB) {
                        if (device.Port != null && device.Port.Contains(identifier)) {
                            activeConnection.OnConnect();
                        }
                    }
                }
            }
        }
    }
}
