/*
 * Owns the single active device connection: it creates one per connection method through abstract
 * factory methods, reuses it for later calls, and tears it down on disconnect. Connect, Disconnect
 * and SendToDevice first ask the subclass whether the hardware for the method is ready.
 * SendToDevice connects on demand when the connection is idle, then queues a message with a
 * limited number of attempts. A global shared secret fills in for devices that have none, and an
 * optional hardware monitor is started and stopped on request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace com.calranix.api {
	internal abstract class ConnectionManager {
		private HardwareMonitor hardwareMonitor;
		
		protected abstract Connection GetUsbConnection(Device device, Connection.Mode mode);
		protected abstract Connection GetSerialConnection(Device device, Connection.Mode mode);
		protected abstract Connection GetBluetoothConnection(Device device, Connection.Mode mode);
		protected abstract Connection GetHttpsConnection(Device device, Connection.Mode mode);
		public abstract List<Device> ListDevices(ConnectionMethod connectionMethod);
		public abstract void ListDevicesAsync(ConnectionMethod connectionMethod);
		
		protected abstract HardwareMonitor GetHardwareMonitor();
		protected abstract bool IsHardwareReady(ConnectionMethod method);

		public Connection ActiveConnection { get; private set; }

		public string GlobalSharedSecret { get; private set; }

		/// <summary>
		/// Read from settings once, when the manager is built; later settings changes do not affect
		/// it.
		/// </summary>
		private int MAX_ATTEMPTS = HapiManager.Settings.SendToDeviceMaxAttempts;

		
		protected ConnectionManager() {
			GlobalSharedSecret = "";
        }

		public ConnectionManager DefaultSharedSecret(String globalSharedSecret) {
			GlobalSharedSecret = globalSharedSecret;
			return this;
		}


		public Device GetDefaultDevice() {
			return ActiveConnection?.Device;
		}

		/// <summary>
		/// Read from settings on every access, so each new connection takes the current
		/// reconnection setting.
		/// </summary>
		protected Connection.Mode Mode {
			get {
				if (!HapiManager.Settings.AutomaticReconnection) {
					return Connection.Mode.Manual;
				}
				return Connection.Mode.Automatic;
			}
		}

		public void SetSharedSecret(Device device, string sharedSecret) {
			device.SharedSecret = sharedSecret;
		}

		/// <summary>
		/// Returns true without reopening when the active connection is for the same device Id and
		/// is connected, or is connecting or initializing with automatic reconnection on. Otherwise
		/// the old connection is torn down first.
		/// </summary>
		public bool Connect(Device device) {
			if (!IsHardwareReady(device.ConnectionMethod)) {
				Logger.Log(LogLevel.Info, "Please check your hardware connection. Please turn on bluetooth");
				return false;
			}

			Device oldDevice = GetDefaultDevice();

            if (oldDevice != null) {
				if (IsConnectedTo(device)) {
					// Forces a status event so listeners refresh even though the link is already
					// up.
					ActiveConnection.SetConnectionStatus(ConnectionStatus.Connected); // Force the connectionStatus event, so the EventHandler updates
					return true; // Already connected to this device. We just return true
				}
				if (IsConnectingTo(device)) {
					return true;
				}

				// Any other device, or this device in another state, first has its connection
				// closed and torn down.
				Disconnect(oldDevice);
			}

			Connection connection = GetConnection(device);
			if (connection == null) {
				Logger.Log(LogLevel.Info, "Unable to start a connection to device. Unsupported connection method.");
				return false;
			}

			try {
				if (connection.Open()) {
					return true;
				} else {
					// After a failed open the connection stays active, and Reconnect lets it retry
					// on its own in automatic mode.
					connection.Reconnect();
					Logger.Log(LogLevel.Info, "Unable to open a connection to " + device.Name);
					return false;
				}
			} catch (Exception e) {
				Logger.Log(LogLevel.Info, "Unable to open a connection to " + device.Name + ". Reason " + e.Message);
			}
			
			return false;
		}

		public bool Disconnect(Device device) {
			if (!IsHardwareReady(device.ConnectionMethod)) {
				Logger.Log(LogLevel.Info, "Please check your hardware connection. Please turn on bluetooth");
				return false;
			}

			if (ActiveConnection != null) {
				try {
					Logger.Log(LogLevel.Info, "Disconnecting from " + device.Name + ".");
					ActiveConnection.Close();
				} catch (Exception e) {
					Logger.Log(LogLevel.Info, "Unable to close a connection. Reason: " + e.Message);
					return false;
				} finally {
					ActiveConnection.StopReconnectionThread();
					ActiveConnection.Teardown();
					ActiveConnection.Dispose();
					ActiveConnection = null;
				}
			}

			return true;
		}
		
		public bool SendToDevice(Device device, Code code, Dictionary<string, object> map) {
			if (!IsHardwareReady(device.ConnectionMethod)) {
				Logger.Log(LogLevel.Info, "Please check your hardware connection. Please turn on bluetooth");
				return false;
			}

			Connection connection = GetConnection(device);
			if (connection == null) {
				Logger.Log(LogLevel.Debug, "Unable to send to device. Unsupported connection method.");
				return false;
			}

			// A connection that is Connecting, Initializing or Disconnecting is busy, so nothing
			// is queued.
			if ((connection.ConnectionStatus != ConnectionStatus.Disconnected) && 
				(connection.ConnectionStatus != ConnectionStatus.NotConfigured) && 
				(connection.ConnectionStatus != ConnectionStatus.Connected)) {
				return false;
			} else {
				if ((connection.ConnectionStatus == ConnectionStatus.Disconnected) || 
					(connection.ConnectionStatus == ConnectionStatus.NotConfigured)) {
					if (!Connect(device)) {
						return false;
					}
				}
			}


			bool enqueued = false;
			int attempt = 0;
			// With MAX_ATTEMPTS = 3: attempt goes 1, 2, 3 and Enqueue is tried three times; the
			// 300 ms pause comes only after the first failure, because after the second the test 3
			// > 3 is false.
			while (!enqueued && MAX_ATTEMPTS > attempt++) {
				enqueued = connection.Enqueue(code, map);
				if (!enqueued && (MAX_ATTEMPTS > (attempt + 1))) {
					Logger.Log(LogLevel.Info, "Unable to send message to card reader. Will attempt again.");
					Thread.Sleep(300);
				}
			}
			if (!enqueued) {
				Logger.Log(LogLevel.Info, "Unable to send message to card reader.");
			}
			return enqueued;
		}

		public bool IsConnectedTo(Device device) {
			Device defaultDevice = GetDefaultDevice();
			return (defaultDevice != null) && (defaultDevice.Id == device.Id) && 
					(ActiveConnection != null) && 
					(ActiveConnection.ConnectionStatus == ConnectionStatus.Connected);
		}

		public bool IsConnectingTo(Device device) {
			Device defaultDevice = GetDefaultDevice();
			// Counts as connecting only with automatic reconnection on and a status of Connecting
			// or Initializing.
			return (defaultDevice != null) && (defaultDevice.Id == device.Id) && 
					(HapiManager.Settings.AutomaticReconnection) && 
					(ActiveConnection.IsConnecting || ActiveConnection.ConnectionStatus == ConnectionStatus.Initializing);
		}

		public Connection GetConnection(Device device) {
			Connection connection = null;
			
			// The global secret is copied only when it is not empty and the device has no secret
			// of its own.
			if (String.IsNullOrEmpty(device.SharedSecret) && GlobalSharedSecret != "") {
				device.SharedSecret = GlobalSharedSecret;
			}
			// While a connection is active it is returned for any device passed in; a new one is
			// built only when none exists.
			if (ActiveConnection == null) {
				switch (device.ConnectionMethod) {
					case ConnectionMethod.SIMULATOR:
						connection = GetSimulationConnection(device, Mode);
						break;
					case ConnectionMethod.USB:
							connection = GetUsbConnection(device, Mode);
						break;
					case ConnectionMethod.BLUETOOTH:
							connection = GetBluetoothConnection(device, Mode);
						break;
					case ConnectionMethod.HTTPS:
							connection = GetHttpsConnection(device, Mode);
						// An unlisted method leaves connection null, which is stored as
						// ActiveConnection and returned.
						break;
				}
				ActiveConnection = connection;
			} else {
				connection = ActiveConnection;
			}
			return connection;
		}

		public void StartHardwareMonitor() {
			// The monitor is created once and reused across starts and stops.
			if (hardwareMonitor == null) {
				hardwareMonitor = GetHardwareMonitor();
			}
			if (hardwareMonitor != null) {
				hardwareMonitor.Start();
			}
		}

		public void StopHardwareMonitor() {
			if (hardwareMonitor != null) {
				hardwareMonitor.Stop();
			}
		}

		protected Connection GetSimulationConnection(Device device, Connection.Mode mode) {
			return new SimulationConnection(device, mode);
		}
		
	}
}
