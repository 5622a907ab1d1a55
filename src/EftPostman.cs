/*
 * Runs a stop-and-wait exchange over an EftConnection with two background threads that share
 * static queues, flags and one timeout handler. Callers queue outgoing frames with
 * AddToWriteQueue, and the write thread sends one at a time, marking it as awaiting an ACK or NACK
 * and starting an acknowledgment timer plus a response timer chosen by frame code. Received-frame
 * events arrive through OnEftEvent into the read queue, where the read thread ACKs and reassembles
 * data frames before decoding them, resends on NACK and clears the wait on ACK. An expiring timer
 * calls Reset, and an exception or an end of session resets the state, reconnects and stops both
 * threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace com.calranix.api
{
    internal sealed class EftPostman : IEftEvent
    {
        /// <summary>
        /// Each value is a delay in milliseconds, passed as the one-shot dueTime of that name's
        /// Timer in ActivateTimer; for example FINANCIAL expires 45000 ms, 45 s, after a financial
        /// request is written.
        /// </summary>
        internal enum TimeoutNames
        {
            INITIALISATION = 5000,
            COMMAND = 15000,
            FINANCIAL = 45000,
            AKNOWLEDGMENT = 20000
        }

        /// <summary>
        /// Number of NACKs for one frame after which the read thread sends SESSION_END and ends the
        /// session; an ACK sets the count back to zero.
        /// </summary>
        private const int MAX_ATTEMPTS = 3;

        /// <summary>
        /// Codes that start the FINANCIAL timer when written and cancel it when received; every
        /// other code from Codes.Values() lands in CommandCodes.
        /// </summary>
        static readonly List<Code> FinancialCodes = new List<Code>() 
        {
            Code.SaleRequest,
            Code.SaleResponse,
            Code.RefundRequest,
            Code.RefundResponse,
            Code.SaleReversalRequest,
            Code.SaleReversalResponse,
            Code.RefundReversalRequest,
            Code.RefundReversalResponse,
            Code.ConnectRequest,
            Code.ConnectResponse,
            Code.SendRequest,
            Code.SendResponse,
            Code.ReceiveRequest,
            Code.ReceiveResponse,
            Code.DisconnectRequest,
            Code.DisconnectResponse,
            Code.CardTokenizationRequest,
            Code.CardTokenizationResponse
        };

        /// <summary>
        /// Filled by the constructor with each code from Codes.Values() that FinancialCodes lacks,
        /// so it stays empty until an EftPostman is built.
        /// </summary>
        static readonly List<Code> CommandCodes = new List<Code>();
        /// <summary>
        /// Static, so shared by every instance: events from OnEftEvent wait here for the read
        /// thread, and Reset empties it.
        /// </summary>
        static BlockingCollection<ExtendedFrame> readingQueue = new BlockingCollection<ExtendedFrame>(new ConcurrentQueue<ExtendedFrame>());
        /// <summary>
        /// Outgoing frames wait here for the write thread; a null item is the signal that makes the
        /// write thread leave its loop.
        /// </summary>
        static BlockingCollection<ExtendedFrame> writingQueue = new BlockingCollection<ExtendedFrame>(new ConcurrentQueue<ExtendedFrame>());
        private readonly EftConnection eftConnection;
        /// <summary>
        /// Created by StartThread, replacing the one before, and set when the read thread leaves
        /// its loop. StopThread waits on it.
        /// </summary>
        private EventWaitHandle readThreadStopped;

        /// <summary>
        /// Pairs a frame with how it was received, or with WriteFrame for outgoing ones; it is the
        /// item type of both queues.
        /// </summary>
        internal class ExtendedFrame
        {
            public Frame Frame { get; private set; }
            public FrameReceivedType FrameReceivedType { get; set; }

            /// <summary>
            /// Builds a new Frame from the received one's code, data, status and validation length
            /// but marked SingleFrame; the read thread uses it as the accumulator into which later
            /// parts of a multipart message are appended.
            /// </summary>
            public ExtendedFrame(ExtendedFrame extendedFrame)
            {
                Frame = new Frame(extendedFrame.Frame.FrameCode, extendedFrame.Frame.GetData(), extendedFrame.Frame.Status, FrameTypeEnding.SingleFrame, extendedFrame.Frame.ValidationLength);
                FrameReceivedType = extendedFrame.FrameReceivedType;
            }

            public ExtendedFrame(FrameReceivedType frameReceivedType, Frame frame)
            {
                Frame = frame;
                FrameReceivedType = frameReceivedType;
            }
        }

        /// <summary>
        /// Keeps at most one pending one-shot Timer per TimeoutNames value; its public methods lock
        /// the handler instance, and ActivateTimer's inner CancelTimer call re-enters the same
        /// lock.
        /// </summary>
        internal class TimeoutHandler
        {
            private readonly Dictionary<TimeoutNames, Timer> timers;
            private readonly EftConnection eftConnection;

            public TimeoutHandler(EftConnection eftConnection)
            {
                this.eftConnection = eftConnection;
                timers = new Dictionary<TimeoutNames, Timer>();
            }

            /// <summary>
            /// A failed Dispose is logged, not propagated, so the remaining timers are still
            /// disposed and the dictionary is emptied.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public void CancelAllTimers()
            {
                foreach (Timer timer in timers.Values)
                {
                    try
                    {
                        timer.Dispose();
                    }
                    catch (Exception)
                    {
                        Logger.Log(LogLevel.Debug, "Unable to cancel a timeout handler.");
                    }
                }
                timers.Clear();
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            public void CancelTimer(TimeoutNames timer)
            {
                Timer actualTimer;
                if (!timers.TryGetValue(timer, out actualTimer))
                {
                    return;
                }
                actualTimer.Dispose();
                timers.Remove(timer);
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            public void ActivateTimer(TimeoutNames timer)
            {
                CancelTimer(timer);
                var data = Util.SimpleDataMap(timer);
                var eftTimerTask = new Timer(RunTimer, data, (int)timer, Timeout.Infinite);
                timers.Add(timer, eftTimerTask);
            }

            /// <summary>
            /// Runs on a thread-pool thread when a timer expires; the name is read back from the
            /// map Util.SimpleDataMap built in ActivateTimer. The expired entry stays in the
            /// dictionary until a later cancel disposes it.
            /// </summary>
            private void RunTimer(object state)
            {
                TimeoutNames timer = (TimeoutNames)(state as Dictionary<string, object>)[Util.DEFAULT_DATA_KEY];
                Logger.Log(LogLevel.Info, "Timeout detected: " + timer.ToString());
                //Drain the Queue since an error has happened
                Reset();
                // Only an initialisation timeout closes the connection; the other timeouts just
                // reset the exchange, which lets the write thread take its next frame.
                if (timer == TimeoutNames.INITIALISATION)
                {
                    Logger.Log(LogLevel.Full, "activateTimer: Timeout");
                    eftConnection.Close();
                }
            }
        }

        /// <summary>
        /// Static like the queues, so the newest instance's handler serves all of them; the
        /// constructor cancels the old handler's timers before replacing it.
        /// </summary>
        private static TimeoutHandler timeoutHandler;
        /// <summary>
        /// Set by the write thread for each frame it takes and cleared by an ACK or by Reset; while
        /// it is set, the write thread takes no new frame.
        /// </summary>
        private static bool waitingForAckNack = false;
        /// <summary>
        /// NACK count for the frame in flight, compared with MAX_ATTEMPTS by the read thread.
        /// </summary>
        private static int attempts = 0;
        /// <summary>
        /// Set when a frame is queued for writing and cleared by TransactionDone or Reset; it is
        /// only read back through IsInTransaction.
        /// </summary>
        private static bool isInTransaction = false;
        private Thread writingThread;
        private Thread readingThread;
        /// <summary>
        /// Set true by StartThread once both threads are started and false by the read thread when
        /// it leaves its loop, which lets StartThread build and start a new pair.
        /// </summary>
        private volatile bool isRunning = false;
        private volatile bool keepWriteThreadRunning = false;
        private volatile bool keepReadThreadRunning = false;
        /// <summary>
        /// Encapsulated bytes of the last frame sent, kept for resending on NACK; while it is still
        /// the Util.Empty instance there is nothing to resend.
        /// </summary>
        private static byte[] lastWrittenPackage = Util.Empty;
        private static byte[] lastReadPackage = Util.Empty;

        public EftPostman(EftConnection eftConnection)
        {
            // The earlier instance's timers would otherwise reset this one's exchanges.
            timeoutHandler?.CancelAllTimers();
            timeoutHandler = new TimeoutHandler(eftConnection);
            this.eftConnection = eftConnection;
            // These flags are static and outlive any one instance, so they are cleared here; the
            // queues themselves are not emptied by the constructor.
            waitingForAckNack = false;
            isInTransaction = false;
            attempts = 0;

            // Any listed code outside FinancialCodes counts as a command; both threads test the
            // initialisation codes before this list, so those get the INITIALISATION timer even
            // when listed here.
            foreach (Code val in Codes.Values())
            {
                if (!FinancialCodes.Contains(val))
                {
                    CommandCodes.Add(val);
                }
            }
        }

        /// <summary>
        /// Only enqueues, so the thread that reports the event never waits on decoding or writing;
        /// the read thread handles it on a later pass.
        /// </summary>
        public void OnEftEvent(FrameReceivedType type, Frame frame)
        {
            AddToReadQueue(type, frame);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Reset()
        {
            writingQueue.Clear();
            readingQueue.Clear();
            waitingForAckNack = false;
            attempts = 0;
            isInTransaction = false;
            lastWrittenPackage = Util.Empty;
            lastReadPackage = Util.Empty;
            Logger.Log(LogLevel.Debug, "Reset EftPostman");
        }

        public bool AddToWriteQueue(Frame frame)
        {
            // Opens a transaction and hands the frame to the write thread; the result is always
            // true.
            isInTransaction = true;
            writingQueue.Add(new ExtendedFrame(FrameReceivedType.WriteFrame, frame));
            return true;
        }

        /// <summary>
        /// Returns the last frame's result, so true for any non-empty list and false for an empty
        /// one.
        /// </summary>
        public bool AddToWriteQueue(List<Frame> frames)
        {
            bool result = false;
            foreach (Frame frame in frames)
            {
                result = AddToWriteQueue(frame);
            }
            return result;
        }

        public bool AddToReadQueue(FrameReceivedType type, Frame frame)
        {
            readingQueue.Add(new ExtendedFrame(type, frame));
            return true;
        }

        /// <summary>
        /// Pairs types and frames by position; if types has fewer items than frames, ElementAt
        /// throws ArgumentOutOfRangeException after the earlier frames are already queued.
        /// </summary>
        public bool AddToReadQueue(List<FrameReceivedType> types, List<Frame> frames)
        {
            bool result = false;
            int idx = 0;
            foreach (Frame frame in frames)
            {
                result = AddToReadQueue(types.ElementAt(idx++), frame);
            }
            return result;
        }
        
        public void TransactionDone()
        {
            isInTransaction = false;
        }

        public bool IsInTransaction()
        {
            return isInTransaction;
        }

        /// <summary>
        /// The cleared flags end the read loop at its next pass, and the null item wakes the write
        /// thread from Take. The call then blocks until the read thread sets readThreadStopped;
        /// before StartThread, or once the threads have stopped themselves, only the log line runs.
        /// </summary>
        public void StopThread()
        {
            if (writingThread != null && isRunning)
            {
                Logger.Log(LogLevel.Debug, "Attempting to aquire postman thread");
                keepWriteThreadRunning = false;
                keepReadThreadRunning = false;
                writingQueue.Add(null);
                readThreadStopped.WaitOne();
            }
            else
            {
                Logger.Log(LogLevel.Full, "Writing thread was not running");
            }
        }

        public void StartThread()
        {
            // New Thread objects are made whenever the last pair is not running, since a .NET
            // Thread cannot be started twice.
            if (writingThread == null || !isRunning)
            {
                readingThread = new Thread(RunEftPostmanThread)
                {
                    Name = "Queueing read thread",
                    IsBackground = true
                };
                writingThread = new Thread(RunEftPostmanWriteThread)
                {
                    Name = "Queueing write thread",
                    IsBackground = true
                };
                isRunning = false;
            }

            if (!isRunning)
            {
                // Made before the threads start, so a StopThread that follows at once has a handle
                // to wait on and a flag the read loop sees.
                readThreadStopped?.Dispose();
                readThreadStopped = new EventWaitHandle(false, EventResetMode.ManualReset);
                keepReadThreadRunning = true;
                // keepWriteThreadRunning is set by the write thread itself; a StopThread that
                // comes before that still ends it through the null item it queues.
                writingThread.Start();
                readingThread.Start();
                Logger.Log(LogLevel.Full, "Postman thread started");
                isRunning = true;
            }
        }

        /// <summary>
        /// Handles one read-queue event per pass. extendedFrame lives across passes and holds a
        /// multipart message until its final part arrives, and any exception thrown in a pass ends
        /// the session in the catch below.
        /// </summary>
        public void RunEftPostmanThread() 
        {
            Logger.Log(LogLevel.Debug, "Postman read thread running");
            ExtendedFrame extendedFrame =  null;
            lastReadPackage = Util.Empty;
            
            while (keepReadThreadRunning)
            {
                try
                {
                    if (readingQueue.Count > 0)
                    {
                        Logger.Log(LogLevel.Debug, "Waiting for a frame from a queue in reading thread");
                        ExtendedFrame eFrame = readingQueue.Take();

                        Logger.Log(LogLevel.Debug, "We just received a frame from a queue in reading thread");
                        switch (eFrame.FrameReceivedType)
                        {
                            case FrameReceivedType.FrameReceived:
                                // Cancels the response timer that matches the received code; the
                                // initialisation response is tested before CommandCodes, which may
                                // also hold it.
                                if (eFrame.Frame.FrameCode == Code.InitialisationResponse)
                                {
                                    timeoutHandler.CancelTimer(TimeoutNames.INITIALISATION);
                                }
                                else if (CommandCodes.Contains(eFrame.Frame.FrameCode))
                                {
                                    timeoutHandler.CancelTimer(TimeoutNames.COMMAND);
                                }
                                else if (FinancialCodes.Contains(eFrame.Frame.FrameCode))
                                {
                                    timeoutHandler.CancelTimer(TimeoutNames.FINANCIAL);
                                }
                                else
                                {
                                    Logger.Log(LogLevel.Debug, "We just received a strange frame");
                                }

                                // Every data frame is ACKed, each part of a multipart message
                                // included, before any decoding happens.
                                eftConnection.Write(Frame.POSITIVE_ACK);
                                Logger.Log(LogLevel.Full, "We received a good frame");

                                // The first part starts the accumulator; later parts add only
                                // their data, since a frame that follows an ETB-ended frame is
                                // parsed without a code, status or length header.
                                if (extendedFrame == null)
                                {
                                    extendedFrame = new ExtendedFrame(eFrame);
                                }
                                else
                                {
                                    Logger.Log(LogLevel.Full, "Adding data from partial message");
                                    extendedFrame.Frame.AppendData(eFrame.Frame.GetData());
                                }

                                // A multipart part leaves the accumulator in place for the next
                                // pass; decoding happens only once the final part has been
                                // appended.
                                if (eFrame.Frame.IsMultipart())
                                {
                                    break;
                                }
                                
                                try
                                {
                                    // A length mismatch ends the session with SESSION_END and a
                                    // Reset instead of decoding; the log below reports
                                    // ValidationLength against DataStream.Length.
                                    if (extendedFrame.Frame.ValidateLenght())
                                    {
                                        var task = eftConnection.Logic.DecodeFrame(extendedFrame.Frame);
                                        // Blocks until decoding ends. A failure arrives as an
                                        // AggregateException.
                                        _ = task.Result;
                                    }
                                    else
                                    {
                                        Logger.Log(LogLevel.Debug, "Lenght was not validated. Expected: " + extendedFrame.Frame.ValidationLength + " Actual: " + extendedFrame.Frame.DataStream.Length);
                                        eftConnection.Write(Frame.SESSION_END);
                                        Reset();
                                    }
                                }
                                catch (Exception e)
                                {
                                    Logger.Log(LogLevel.Debug, "Exception caught when decoding frame " + e.Message + " " + e.StackTrace);
                                    // Its timeout is already cancelled, so the exchange ends here,
                                    // as a timeout would end it.
                                    Reset();
                                }
                                finally
                                {
                                    // Cleared on every outcome, so the data of a failed message
                                    // never carries into the next one.
                                    extendedFrame = null;
                                }
                                break;
                                
                            case FrameReceivedType.FaultyFrameReceived:
                                // A bad checksum or an unreadable frame is answered with a NACK;
                                // nothing is added to the accumulator and no timer is touched.
                                eftConnection.Write(Frame.NEGATIVE_ACK);
                                Logger.Log(LogLevel.Debug, "We received a bad frame");
                                break;
                                
                            case FrameReceivedType.PositiveACKReceived:
                                // Clearing waitingForAckNack releases the write thread for its
                                // next frame.
                                timeoutHandler.CancelTimer(TimeoutNames.AKNOWLEDGMENT);
                                Logger.Log(LogLevel.Debug, "We received an ACK");
                                waitingForAckNack = false;
                                attempts = 0;
                                break;

                            case FrameReceivedType.NegativeACKReceived:
                                // Worked count with MAX_ATTEMPTS 3: the first and second NACK each
                                // resend and restart the acknowledgment timer; the third resends
                                // once more, then sends SESSION_END and throws, so the catch below
                                // ends the session.
                                attempts++;
                                timeoutHandler.CancelTimer(TimeoutNames.AKNOWLEDGMENT);
                                Logger.Log(LogLevel.Debug, "We received a NACK");
                                // Object.Equals on arrays compares references, so this tests
                                // whether lastWrittenPackage is still the Util.Empty instance set
                                // by Reset or by the write thread's start.
                                if (!Object.Equals(lastWrittenPackage, Util.Empty))
                                {
                                    Logger.Log(LogLevel.Debug, Util.BytesToHexString(lastWrittenPackage));
                                    eftConnection.Write(lastWrittenPackage);
                                    timeoutHandler.ActivateTimer(TimeoutNames.AKNOWLEDGMENT);
                                    if (attempts == MAX_ATTEMPTS)
                                    {
                                        Logger.Log(LogLevel.Debug, "No more attempts will be done");
                                        eftConnection.Write(Frame.SESSION_END);
                                        throw new ObjectDisposedException("End of session received. Throwing handles away");
                                    }
                                }
                                break;

                            case FrameReceivedType.EndOfSessionReceived:
                                Logger.Log(LogLevel.Debug, "RunEftPostmanThread: FrameReceivedType.EndOfSessionReceive. Restarting connection.");
                                // Throwing is how an end of session reaches the catch below, which
                                // resets, reconnects and stops both threads.
                                throw new ObjectDisposedException("End of session received. Throwing handles away");
                            default:
                                break;
                        }
                    }
                    else
                    {
                        // Sleeping instead of blocking in Take lets the loop recheck
                        // keepReadThreadRunning; an idle thread notices a stop within about this
                        // long.
                        Thread.Sleep(300);
                    }
                } catch (Exception ex)
                {
                    Logger.Log(LogLevel.Debug, "Exception caugth in EftPostman: " + ex.Message + " " + ex.StackTrace);
                    // Timers of this session would otherwise reset the next one.
                    timeoutHandler.CancelAllTimers();
                    Reset();
                    eftConnection.Reconnect();
                    keepReadThreadRunning = false;
                    keepWriteThreadRunning = false;
                    // Wakes the write thread from Take, so it does not take the next session's
                    // first frame.
                    writingQueue.Add(null);
                    eftConnection.StopThread();
                }
            }

            // Releases a StopThread waiting on this handle.
            readThreadStopped.Set();
            isRunning = false;
            Logger.Log(LogLevel.Debug, "Postman read thread stopped");
        }

        /// <summary>
        /// A frame is taken only while waitingForAckNack is clear, and Take blocks while the queue
        /// is empty; the null item queued by StopThread or by the read thread's catch ends the
        /// loop.
        /// </summary>
        public void RunEftPostmanWriteThread()
        {
            Logger.Log(LogLevel.Debug, "Postman write thread running");
            keepWriteThreadRunning = true;
            lastWrittenPackage = Util.Empty;
            try
            {
                while (keepWriteThreadRunning)
                {
                    if (!waitingForAckNack)
                    {
                        ExtendedFrame extendedFrame = writingQueue.Take();
                        if (extendedFrame == null)
                        {
                            break;
                        }

                        // Set before the write, so an ACK handled by the read thread right after
                        // the write clears it rather than being overwritten by this line.
                        waitingForAckNack = true;
                        lastWrittenPackage = extendedFrame.Frame.Encapsulate();
                        // Each kind gets the 20000 ms acknowledgment timer plus its response
                        // timer: 5000 ms for initialisation, 15000 ms for commands, 45000 ms for
                        // financial codes. Initialisation is tested first because CommandCodes may
                        // also hold it.
                        if (extendedFrame.Frame.FrameCode == Code.InitialisationRequest)
                        {
                            Logger.Log(LogLevel.Debug, Util.BytesToHexString(lastWrittenPackage));
                            eftConnection.Write(lastWrittenPackage);
                            timeoutHandler.ActivateTimer(TimeoutNames.AKNOWLEDGMENT);
                            timeoutHandler.ActivateTimer(TimeoutNames.INITIALISATION);
                        }
                        else if (CommandCodes.Contains(extendedFrame.Frame.FrameCode))
                        {
                            Logger.Log(LogLevel.Debug, "Write: " + Util.BytesToHexString(lastWrittenPackage));
                            eftConnection.Write(lastWrittenPackage);
                            timeoutHandler.ActivateTimer(TimeoutNames.AKNOWLEDGMENT);
                            timeoutHandler.ActivateTimer(TimeoutNames.COMMAND);
                        }
                        else if (FinancialCodes.Contains(extendedFrame.Frame.FrameCode))
                        {
                            Logger.Log(LogLevel.Debug, "Write: " + Util.BytesToHexString(lastWrittenPackage));
                            eftConnection.Write(lastWrittenPackage);
                            timeoutHandler.ActivateTimer(TimeoutNames.AKNOWLEDGMENT);
                            timeoutHandler.ActivateTimer(TimeoutNames.FINANCIAL);
                        }
                        else
                        {
                            Logger.Log(LogLevel.Debug, "We just wrote a strange frame");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Recovers like the read thread's catch; clearing keepReadThreadRunning also ends
                // the read loop at its next pass.
                Logger.Log(LogLevel.Debug, "Exception caugth in EftPostman write thread: " + e.Message + " " + e.StackTrace);
                Reset();
                eftConnection.Reconnect();
                keepWriteThreadRunning = false;
                keepReadThreadRunning = false;
                eftConnection.StopThread();
            }

            Logger.Log(LogLevel.Debug, "Postman write thread stopping");
        }
    }
}
