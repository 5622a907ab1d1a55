/*
 * Base class for device connections: it holds the device, a connection status that raises an event
 * through the shared EventHandler on every change, and an IsReconnecting flag. Reconnect only sets
 * that flag, and only in Automatic mode; subclasses are left to act on it. Teardown clears Alive,
 * which subclass loops check to stop.
 */
using System;
using System.Collections.Generic;

namespace com.calranix.api {
	internal abstract class Connection : HardwareListener, IDisposable {
        
        bool disposed = false;

        public enum Mode {
			Manual,
			Automatic,
		}
		public Device Device { get; set; }

		/// <summary>
		/// Changed only through SetConnectionStatus, so every change raises an event.
		/// </summary>
		public ConnectionStatus ConnectionStatus { get; private set; }

		public bool IsReconnecting { get; set; }

		public bool IsConnecting {
			get { return ConnectionStatus == ConnectionStatus.Connecting; }
		}

		/// <summary>
		/// Shared with subclass background loops; Teardown sets it false to end them.
		/// </summary>
		protected bool Alive = true;
		private readonly Mode mode;

		protected Connection(Device device, Mode mode) {
			Device = device;
			ConnectionStatus = ConnectionStatus.Disconnected;
			this.mode = mode;
			if (Device == null) {
				Logger.Log(LogLevel.Info, "Required parameter device is missing");
			}
		}

		public virtual bool StopWorking(bool force) {
			return true;
		}
		
		public void Reconnect() {
			if (IsReconnecting) {
				Logger.Log(LogLevel.Full, "We are already attempting to reconnect.");
				return;
			}
			// With no device or an unknown connection method, reconnecting is turned off.
			if (Device == null || Device.ConnectionMethod == ConnectionMethod.Unknown) {
				IsReconnecting = false;
				return;
			}
			// In Manual mode the flag is left as it was, so nothing retries on its own.
			if (mode == Mode.Automatic) {
				IsReconnecting = true;
			}
		}

		protected virtual void ConnectionStatusChanged(ConnectionStatus newStatus) {
            Logger.Log(LogLevel.Debug, "Connection.ConnectionStatusChanged -> " + newStatus);
			EventHandler.GetInstance().ConnectionStatusChanged(newStatus, Device);
		}

		public void SetConnectionStatus(ConnectionStatus connectionStatus) {
			ConnectionStatus = connectionStatus;
			this.ConnectionStatusChanged(connectionStatus);
		}

		public abstract bool Open();
		public abstract bool Close();

		public abstract bool Write(Byte[] data);

		public abstract bool Enqueue(Code code, Dictionary<string, object> map);

		public abstract int Read(Byte[] data);

		public abstract bool IsCommunicating();
		public abstract void OnDisconnect();
		public abstract void OnConnect();

        public void Dispose() {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing) {
            if (!disposed) {
                if (disposing) {
					this.Device = null;
                }
            }
            // Set outside the check, so repeated calls leave it true without clearing Device
            // again.
            disposed = true;
        }

        protected abstract bool IsValidSocket();

		public virtual void Teardown() {
			Alive = false;
			StopWorking(true);
		}

		public virtual void StopReconnectionThread() {
		}
	}
}
