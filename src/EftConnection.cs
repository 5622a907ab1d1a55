/*
 * Base for EFT device connections. It owns the postman, the business logic and a protocol
 * processor that sends its output to the postman. A background reader thread reads raw bytes from
 * the device and passes them to the processor. Status changes start the threads and initialise the
 * logic, or reset the logic. Enqueue decides which outgoing commands reach the logic, using a
 * signature-pending flag and a cancel-allowed flag set through SetWaitingForSignature and
 * SetCancelAllowed.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace com.calranix.api {
    internal abstract class EftConnection : Connection {
        protected readonly EftProtocolProcessor Processor;
         
        private readonly EftPostman postman;

		private Thread readingThread;
		/// <summary>
		/// Manual-reset handle signalled once the reader loop has exited; StopThread blocks on it.
		/// </summary>
		private EventWaitHandle readerStopped;
		private volatile bool keepReaderThreadRunning;
        private volatile bool isRunning;
		public EftBusinessLogic Logic { get; private set; }

        private bool isCancelAllowed;
        private bool pendingSignatureResponse;

		/// <summary>
		/// The postman is created before the processor, which needs it as its output.
		/// </summary>
		protected EftConnection(Device device, Mode mode, InternetConnectionCreator internetConnectionCreator)
            : base(device, mode) {
            postman = new EftPostman(this);
			Logic = new EftBusinessLogic(this, internetConnectionCreator);
            Processor = new EftProtocolProcessor(postman);
        }

        public EftPostman GetEftPostman() {
            return postman;
        }

        /// <summary>
        /// A signature response goes through only if one is pending, and it uses up that flag. An
        /// idle-state (cancel) request needs the cancel flag, which it leaves set. Both are allowed
        /// while a transaction is running, but only when the status is Connected. All other codes
        /// need the status to be Connected and no transaction in progress. Otherwise the result is
        /// false.
        /// </summary>
        public sealed override bool Enqueue(Code code, Dictionary<string, object> map) {
            Logger.Log(LogLevel.Debug, "Enqueue: " + code);

            var forceQueue = false;
            if (code == Code.SignatureRequiredResponse) { // Only allow signature responses after signature requests if we're not sending FinancialRequests
                if (pendingSignatureResponse) {
                    pendingSignatureResponse = false;
                    forceQueue = true;
                } else {
                    Logger.Log(LogLevel.Info,
                            "A signature response was not pending. The response will not be sent to the card reader.");
                    return false;

                }
            }

            if (code == Code.IdleStateRequest) { // Only allow cancels after cancelable
                if (isCancelAllowed) {
                    forceQueue = true;
                } else {
                    Logger.Log(LogLevel.Info,
                            "Cancel is not allowed at this stage. The response will not be sent to the card reader.");
                    return false;
                }
            }

            if (ConnectionStatus == ConnectionStatus.Connected) {
                Logger.Log(LogLevel.Debug, "Enqueue, ConnectionStatus == ConnectionStatus.Connected");
                if (forceQueue || !IsCommunicating()) {
                    return Logic.HandleFrame(code, map);
                }
            }

            return false;
        }

        internal void SetCancelAllowed(bool isCancelAllowed) {
            this.isCancelAllowed = isCancelAllowed;
        }

        internal void SetWaitingForSignature(bool pendingSignatureResponse) {
            this.pendingSignatureResponse = pendingSignatureResponse;
        }

        public void ProcessInput(byte[] buffer, int read) {
            Processor.ProcessRawData(buffer, read);
        }

        /// <summary>
        /// Clears the processor's partial parse state and ends the postman's transaction, so the
        /// next exchange starts fresh.
        /// </summary>
        public void ResetEft() {
            Processor.ResetState();
            GetEftPostman().TransactionDone();
        }

        public override bool IsCommunicating() {
            return GetEftPostman().IsInTransaction();
        }

        /// <summary>
        /// Refuses to stop during a transaction unless forced. The reader thread is stopped first,
        /// with a wait until it exits, then the postman thread.
        /// </summary>
        public override bool StopWorking(bool force) {
            Logger.Log(LogLevel.Debug, "EftConnection.StopWorking");
            if (GetEftPostman().IsInTransaction() && !force) {
                Logger.Log(LogLevel.Debug, "Transaction in progress and force==false, will not stop.");
                return false;
            }
            StopThread();
            GetEftPostman().StopThread();
            return base.StopWorking(force);
        }

        /// <summary>
        /// The static postman state is reset before its thread starts, and the reader thread starts
        /// last.
        /// </summary>
        private void InitThreads() {
            EftPostman.Reset();
            postman.StartThread();
            StartThread();
        }

        /// <summary>
        /// Sleep times in milliseconds: LONG_WAIT after an invalid socket, SHORT_WAIT after a read
        /// that returned no bytes.
        /// </summary>
        private static int LONG_WAIT = 1000;
        private static int SHORT_WAIT = 300;

        /// <summary>
        /// A new Thread object is created whenever the previous one is not running, since a
        /// finished Thread cannot be started again.
        /// </summary>
        private void StartThread() {
            if (readingThread == null || !isRunning) {
                readingThread = new Thread(RunReaderThread);
                readingThread.Name = "Reading thread";
                readingThread.IsBackground = true;
                isRunning = false;
            }
            if (!isRunning) {
                // Made before the thread starts, so a StopThread that follows at once has a handle
                // to wait on and a flag the loop sees.
                readerStopped = new EventWaitHandle(false, EventResetMode.ManualReset);
                keepReaderThreadRunning = true;
                readingThread.Start();
                Logger.Log(LogLevel.Full, "Reading thread started");
                isRunning = true;
            }
        }

        /// <summary>
        /// Blocks until the reader finishes its current step, which can include a blocking Read and
        /// a sleep.
        /// </summary>
        public void StopThread() {
            if (readingThread != null &&  isRunning) {
                Logger.Log(LogLevel.Full, "Attempting to stop reading thread");
                keepReaderThreadRunning = false;
                readerStopped.WaitOne(); // Wait for thread to be stopped
            } else {
                Logger.Log(LogLevel.Full, "Reading thread was not running");
            }
        }

        /// <summary>
        /// One buffer is reused for every read; the processor is told how many of its bytes are
        /// valid.
        /// </summary>
        public void RunReaderThread() {
            var buf = new byte[EftBusinessLogic.DEFAULT_DATA_LENGTH];
            while (keepReaderThreadRunning) {
                try {
                    if (IsValidSocket()) {
                        var read = Read(buf);
                        if (read > 0) {
                            ProcessInput(buf, read);
                        } else {
                            Thread.Sleep(SHORT_WAIT);
                        }
                    } else {
                        Logger.Log(LogLevel.Debug, "Invalid socket");
                        Thread.Sleep(LONG_WAIT);
                        // ResetStuff clears the loop flag, so this thread exits after an invalid
                        // socket or any read error.
                        ResetStuff();
                    }
                } catch (Exception e) {
                    Logger.Log(LogLevel.Debug,
                            "Unable to read from socket. Will disconnect from device. " + e.Message + " " +
                            e.StackTrace);
                    ResetStuff();
                }
            }
            isRunning = false;
            readerStopped.Set();
            Logger.Log(LogLevel.Full, "Reader thread stopped");
        }

        /// <summary>
        /// Resets the protocol state and reconnects, then ends this reader loop and stops the
        /// postman thread.
        /// </summary>
        private void ResetStuff() {
            ResetEft();
            Reconnect();
            keepReaderThreadRunning = false;
            GetEftPostman().StopThread();
        }

        protected override void ConnectionStatusChanged(ConnectionStatus newStatus) {
            Logger.Log(LogLevel.Debug, "EftConnection.ConnectionStatusChanged -> " + newStatus);
            base.ConnectionStatusChanged(newStatus);

            // Guards against status changes that arrive before the constructor has assigned Logic.
            if (Logic == null)
                return;

            // Initializing starts both threads before Logic.Init, so the replies to initialisation
            // can be read; any other status resets the logic.
            if (newStatus == ConnectionStatus.Initializing) {
                InitThreads();
                Logic.Init();
            } else {
                Logic.Reset();
            }
        }
    }
}
