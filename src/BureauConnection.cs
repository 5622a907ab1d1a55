/*
 * Opens a TLS connection over TCP to a device's host and port, and sends and reads raw bytes
 * through the encrypted stream. Each Open, Write and Read marks the connection as communicating
 * and restarts a one-shot timer; if no further call comes before it fires, the flag drops back to
 * false. IsCommunicating reports that flag. Errors are logged and turned into false or 0 results
 * instead of being thrown, except a missing device in Open.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

namespace com.calranix.api {
	internal sealed class BureauConnection : InternetConnection {

        bool disposed = false;
        private SslStream sslStream;
		private TcpClient tcpClient;
		private bool inCommunication = false;
		private Timer communicationTimer;
		/// <summary>
		/// Milliseconds of silence before inCommunication is cleared; Open replaces it with the
		/// device timeout, and the timeout setters replace it again.
		/// </summary>
		private int communicationTimerValue = 40000;

		public BureauConnection(Device device) : base(device) {
		}

		public override bool Open() {
			if (Device == null)
				throw new System.ArgumentException("No device found");
			
			// Device.Timeout is in seconds, so a timeout of 30 gives a 30000 ms window.
			this.communicationTimerValue = Device.Timeout*1000;
			
			if (IsValidSocket())
				Close();
			
			try {
				SetInCommunication(true);
				SetConnectionStatus(ConnectionStatus.Connecting);
				// This sets the allowed TLS versions for the whole process through
				// ServicePointManager, not only for this connection.
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
				tcpClient = new TcpClient();
				// A port that is not a number makes int.Parse throw, which the catch turns into a
				// Disconnected status and a false result.
				tcpClient.Connect(Device.Address, int.Parse(Device.Port));
				sslStream = new SslStream(tcpClient.GetStream());
				// The device address is also the host name the server certificate is checked
				// against.
				sslStream.AuthenticateAsClient(Device.Address);
				SetConnectionStatus(ConnectionStatus.Connected);
                return true;
			} catch (Exception e) {
				Logger.Log(LogLevel.Debug, "Unable to open bureau connection" + e.Message + " " + e.StackTrace);
				SetInCommunication(false);
				SetConnectionStatus(ConnectionStatus.Disconnected);
			}
			return false;
		}

		public override bool Close() {
			SetInCommunication(false);
			SetConnectionStatus(ConnectionStatus.Disconnecting);
			// Without a valid stream the status stays Disconnecting and false is returned.
			if (IsValidSocket()) {
				try {
					sslStream.Close();
					sslStream.Dispose();
					tcpClient.Close();
					SetConnectionStatus(ConnectionStatus.Disconnected);
					return true;
				} catch (IOException e) {
					Logger.Log(LogLevel.Debug, "Unable to close bureau connection" + e.Message + " " + e.StackTrace);
					SetInCommunication(false);
				}
			} else {
				Logger.Log(LogLevel.Debug, "Exception trying to close null socket");
			}
			return false;
		}

		public override bool Write(byte[] data) {
			SetInCommunication(true);
			if (IsValidSocket()) {
				try {
					
					sslStream.Flush();
					sslStream.Write(data);
					
					return true;
				} catch (IOException e) {
					Logger.Log(LogLevel.Debug, "Unable to write to bureau connection" + e.Message + " " + e.StackTrace);
					SetInCommunication(false);
				}
			}
			return false;
		}

		public override int Read(byte[] data) {
			SetInCommunication(true);
			int c = 0;
			if (IsValidSocket()) {
				try {
					// Gives 0 when the socket is not valid, when an IOException occurs, or when
					// the stream has ended.
					c = sslStream.Read(data, 0, data.Length);
				} catch (IOException e) {
					Logger.Log(LogLevel.Debug, "Unable to read in bureau connection" + e.Message + " " + e.StackTrace);
					SetInCommunication(false);
				}
			}
			return c;
		}

		public override bool IsCommunicating() {
			return this.inCommunication;
		}

		protected override bool IsValidSocket() {
			return sslStream != null && sslStream.CanRead && sslStream.CanWrite && tcpClient != null;
		}

		/// <summary>
		/// Does nothing before Open has created the stream; afterwards the same value also becomes
		/// the communication timer length.
		/// </summary>
		public override void SetReadTimeout(int timeout) {
			if (sslStream != null) {
				this.communicationTimerValue = timeout;
				sslStream.ReadTimeout = timeout;
			}
		}

		public override void SetWriteTimeout(int timeout) {
			if (sslStream != null) {
				this.communicationTimerValue = timeout;
				sslStream.WriteTimeout = timeout;
			}
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		private void SetInCommunication(bool valueToSet) {
			this.inCommunication = valueToSet;
			if (communicationTimer != null) {
				this.communicationTimer.Dispose();
			}
			if (this.inCommunication) {
				this.communicationTimer = new Timer(RunTimer, null, communicationTimerValue, Timeout.Infinite);
			}
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		private void RunTimer(object state) {
			this.inCommunication = false;
		}

        protected override void Dispose(bool disposing) {
            if (!disposed) {
                if (disposing) {
					if (sslStream != null) {
						this.sslStream.Dispose();
					}
					if (communicationTimer != null) {
						this.communicationTimer.Dispose();
					}
					this.tcpClient = null;
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
