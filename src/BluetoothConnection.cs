/*
 * Keeps a Bluetooth serial-port link to a device open, reads and writes raw bytes over it, and
 * rebuilds it in the background when it drops. The constructor starts a background thread that
 * polls the inherited IsReconnecting flag once a second and, while it is set, closes and reopens
 * the link. Open, Close and Read all lock on the instance, so they do not run at the same time as
 * each other. Read waits up to one second for data, gathers a message in 50 ms steps, and on
 * silence sends a zero-byte probe to tell an idle link from a dead one.
 */
using com.calranix.api.native;
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;


namespace com.calranix.api {

    using InTheHand.Net;
    using InTheHand.Net.Bluetooth;
    using InTheHand.Net.Sockets;




    internal sealed class BluetoothConnection : EftConnection {

        /// <summary>
        /// Guards Dispose so the client and stream are released once.
        /// </summary>
        private bool disposed = false;
        private readonly BluetoothAddress btAddress;
        private BluetoothClient btClient;
        private NetworkStream btSerialStream;
        private Socket socket;
        private Thread reconnectionThread;
        private const int CONNECT_WAIT_TIME = 3000;
        private const int RECONNECTION_WAIT = 1000;
        /// <summary>
        /// Zero-length sends pass this buffer with a count of 0, so no byte ever goes out.
        /// </summary>
        private Byte[] send_check_empty_buffer = new Byte[1];

        public BluetoothConnection(Device device, Mode mode) :
            base(device, mode, new InternetConnectionProvider()) {

            // Init variables
            this.btClient = null;
            // Throws here if the device address is not a valid Bluetooth address, before the
            // thread is created.
            this.btAddress = BluetoothAddress.Parse(device.Address);
            this.btSerialStream = null;
            this.reconnectionThread = new Thread(new ThreadStart(ReconnectionThread));
            // A background thread does not keep the process alive after the foreground threads
            // end.
            this.reconnectionThread.IsBackground = true;
            reconnectionThread.Start();
        }

        public override sealed bool Open() {
            Logger.Log(LogLevel.Info, "BluetoothConnection.Open()");
            
            // Close is also synchronized on this instance; the lock is re-entrant, so calling it
            // from inside this block does not deadlock.
            lock (this) {
                if (IsValidSocket()) {
                    if (this.ConnectionStatus == ConnectionStatus.Connected || this.ConnectionStatus == ConnectionStatus.Initializing) {
                        Logger.Log(LogLevel.Info, "Already connected.");
                        // Re-sends the current status so listeners get an event even though
                        // nothing changed.
                        this.SetConnectionStatus(this.ConnectionStatus);
                        return true;
                    }
                }
                Logger.Log(LogLevel.Debug, "Connecting");
                this.SetConnectionStatus(ConnectionStatus.Connecting);

                try {
                    this.btClient = new BluetoothClient();
                    if (this.btClient != null) {
                        // Connects to the device's serial-port service; a failure throws and lands
                        // in the catch below.
                        this.btClient.Connect(this.btAddress, BluetoothService.SerialPort);

                        this.btSerialStream = this.btClient.GetStream();
                        if (this.btSerialStream == null) {
                            Logger.Log(LogLevel.Error, "Got an null serialStream from btClient");
                            this.SetConnectionStatus(ConnectionStatus.Disconnected);
                            return false;
                        } else {
                            this.socket = this.btClient.Client;
                            if (this.socket == null) {
                                Logger.Log(LogLevel.Error, "Got an null socket from btClient");
                                this.SetConnectionStatus(ConnectionStatus.Disconnected);
                                return false;
                            } else {
                                Logger.Log(LogLevel.Debug, "Got a socket for the bluetooth connection.\n Status:");
                                // A good socket moves the status to Initializing, not Connected.
                                this.SetConnectionStatus(ConnectionStatus.Initializing);
                                Logger.Log(LogLevel.Debug, "Initializing connection");
                                return true;
                            }
                        }
                    } else {
                        Close();
                        Logger.Log(LogLevel.Debug, "Unable to create BluetoothClient");
                    }
                } catch (Exception ex) {
                    // Clears the stream and socket and closes the client before asking for a
                    // reconnect. When this runs on the reconnection thread, IsReconnecting is
                    // already set, so Reconnect returns early and the loop simply tries again a
                    // second later.
                    Close();
                    Logger.Log(LogLevel.Debug, "Unable to open a connection to <" + this.Device.Name + ">. Reason: " + ex.Message);
                    Reconnect();
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Takes the same instance lock that Open and Read take with lock(this).
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public override sealed bool Close() {
            // Only a live connection passes through Disconnecting; from Disconnected or
            // NotConfigured the status is left as it was and no event is raised.
            if (this.ConnectionStatus != ConnectionStatus.Disconnected &&
                this.ConnectionStatus != ConnectionStatus.NotConfigured) {
                this.SetConnectionStatus(ConnectionStatus.Disconnecting);
                Logger.Log(LogLevel.Debug, "Disconnecting");
            }

            this.btSerialStream = null;
            if (this.btClient != null) {
                this.btClient.Close();
            }

            this.socket = null;

            if (this.ConnectionStatus == ConnectionStatus.Disconnecting) {
                this.SetConnectionStatus(ConnectionStatus.Disconnected);
                Logger.Log(LogLevel.Debug, "Disconnected");
            }

            return true;
        }

        protected override void ConnectionStatusChanged(ConnectionStatus newStatus) {
            base.ConnectionStatusChanged(newStatus);
        }

        public override bool Write(Byte[] data) {
            // Fails fast with InvalidOperationException when the stream is gone or the socket
            // reports itself disconnected.
            if (btSerialStream == null || !this.socket.Connected) {
                Logger.Log(LogLevel.Error, "Trying to write to a null serial stream.");
                throw new System.InvalidOperationException("Writing to an uninitialized connection.");
            } else {
                btSerialStream.Write(data, 0, data.Length);
            }
            return true;
        }
        public override sealed int Read(Byte[] data) {
            int c = 0;
            lock (this) {
                // Waits up to 1,000,000 µs (one second) for the socket to become readable.
                if (this.socket.Poll(1000000, SelectMode.SelectRead)) {
                    // A socket that is readable but has no bytes waiting means the peer has
                    // closed, so this is raised as a not-connected error.
                    if (this.socket.Available == 0 || !this.socket.Connected) {
                        Logger.Log(LogLevel.Debug, "(socket.Available == 0 || !socket.Connected)");
                        throw new SocketException(Win32.WSAENOTCONN);
                    }

                    // Pick up the next packet
                    c = this.socket.Receive(data, 0, data.Length, SocketFlags.None);

                    // If we got a partial packet, attempt to read it all
                    if (c > 0) {
                        // Keeps appending while fewer than 256 bytes are gathered, the buffer has
                        // room and more data arrives within 50,000 µs (50 ms). A gap longer than
                        // that, or a peer that closed (Receive gives 0), ends the message.
                        while (c < 256 && c < data.Length && this.socket.Poll(50000, SelectMode.SelectRead)) {
                            int received = this.socket.Receive(data, c, data.Length - c, SocketFlags.None);
                            if (received == 0) {
                                break;
                            }
                            c += received;
                            Logger.Log(LogLevel.Debug, "BytesRead: " + c);
                        }
                    }

                    // A Receive of 0 bytes after a readable poll means the peer closed; the caller
                    // gets -1.
                    if (c == 0) {
                        // The client dropped the connection
                        return -1;
                    } else {
                        // Return the amount of bytes read.
                        return c;
                    }
                }

                // Lets see if there was a dropout.
                try {
                    // Nothing arrived within the second, so a zero-byte send checks whether the
                    // link is still alive.
                    socket.Send(send_check_empty_buffer, 0, SocketFlags.None);
                } catch (SocketException e) {
                    if (e.NativeErrorCode.Equals(Win32.WSAEWOULDBLOCK)) {
                        // 10035 == WSAEWOULDBLOCK
                        Logger.Log(LogLevel.Debug, "Still Connected, but the Send would block. That is ok.");
                        // The same -1 means "nothing read" both for a would-block probe and for a
                        // probe that succeeds.
                        return -1; // Keep trying
                    } else {
                        // Any other socket error is rethrown to the caller as a dropped
                        // connection.
                        Logger.Log(LogLevel.Debug, "Disconnected: error code {" + e.NativeErrorCode + "}");
                        // Connection dropout
                        throw;
                    }
                } catch (Exception ex) {
                    Logger.Log(LogLevel.Debug, "General exception while checking socket: " + ex.ToString());
                    throw;
                }
                return -1; // Got nothing to read.
            }
        }

        /// <summary>
        /// Valid only while a client exists and reports itself connected; Open relies on this to
        /// skip reopening a live link.
        /// </summary>
        protected override bool IsValidSocket() {
            return this.btClient != null && this.btClient.Connected;
        }

        public override void OnDisconnect() {
            Logger.Log(LogLevel.Info, "BluetoothConnection.OnDisconnect()");
            // Stops any work, marks the link Disconnected (raising the event), then sets the
            // reconnect flag in automatic mode so the background thread takes over.
            this.StopWorking(true);
            this.SetConnectionStatus(ConnectionStatus.Disconnected);
            Reconnect();
        }

        public override void OnConnect() {
        }

        public override void StopReconnectionThread() {
            Logger.Log(LogLevel.Debug, "Stopping reconnection thread");
            // Clearing the flag first means a thread that wakes from its sleep will not call Open.
            this.IsReconnecting = false;
            try {
                if (reconnectionThread != null) {
                    // Interrupting a sleeping thread throws ThreadInterruptedException inside the
                    // loop, which the catch there turns into a final Close and exit.
                    reconnectionThread.Interrupt();
                }
            } catch {
                Logger.Log(LogLevel.Debug, "Unable to stop reconnection thread");
            }
        }

        private void ReconnectionThread() {

            // Runs until Teardown clears Alive or an exception ends it; each pass sleeps
            // RECONNECTION_WAIT (1000 ms).
            while (Alive) {
                try {
                    if (this.IsReconnecting) {
                        // Closes any half-open link before the wait so Open starts from a clean
                        // client.
                        this.Close();
                        Logger.Log(LogLevel.Full, "Attempting to reconnect.");
                        Thread.Sleep(RECONNECTION_WAIT); // Let the other device initialize
                        // Checked again after the sleep because StopReconnectionThread may have
                        // cleared the flag in the meantime.
                        if (this.IsReconnecting) {
                            if (this.Open()) {
                                // Only a successful Open stops the retries; a false result keeps
                                // the flag set, so another attempt follows about a second later.
                                this.IsReconnecting = false;
                            }
                        }
                    } else {
                        Thread.Sleep(RECONNECTION_WAIT);
                    }
                } catch {
                    Logger.Log(LogLevel.Full, "Closing connection before thread dies");
                    this.Close();
                    break;
                }
            }
        }
        /// <summary>
        /// Uses the same zero-byte probe as Read: success or would-block means connected, and other
        /// errors are rethrown.
        /// </summary>
        private bool isSocketConnected() {
            try {
                socket.Send(send_check_empty_buffer, 0, SocketFlags.None);
                return true;
            } catch (SocketException e) {
                if (e.NativeErrorCode.Equals(Win32.WSAEWOULDBLOCK)) {
                    // 10035 == WSAEWOULDBLOCK
                    Logger.Log(LogLevel.Debug, "Still Connected, but the Send would block. That is ok.");
                    return true;
                } else {
                    Logger.Log(LogLevel.Debug, "Disconnected: error code {" + e.NativeErrorCode + "}");
                    // Connection dropout
                    throw;
                }
            } catch (Exception ex) {
                Logger.Log(LogLevel.Debug, "General exception while checking socket: " + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Releases the client and stream only on an explicit Dispose; the base class is always
        /// called so it can clear its own state.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (!disposed) {
                if (disposing) {
                    if (btClient != null) {
                        btClient.Dispose();
                    }
                    if (btSerialStream != null) {
                        btSerialStream.Dispose();
                    }
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
