/*
 * Drives one card reader session: it turns outgoing command codes into frames and reacts to each
 * frame the reader sends back. HandleFrame builds a Frame for a Code, prepares it at MaxFrameSize
 * and queues it on the connection's postman. DecodeFrame switches on the incoming frame code,
 * updates shared state, raises events through the EventHandler singleton and often answers by
 * calling HandleFrame again, so handshakes, recovery and challenges advance one frame at a time.
 * Both methods share the pending flag, the stored transaction result, the random challenge bytes
 * and the challenge flags, so a challenge request must be sent before its response is decoded.
 * DecodeFrame also relays the reader's host traffic: connect, send, receive and disconnect go
 * through an InternetConnection, and post requests go out over HTTPS through a shared HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Linq;

namespace com.calranix.api
{
    internal sealed class EftBusinessLogic
    {
        /// <summary>
        /// Serves two purposes: it is the buffer size announced in the XML init request, and it is
        /// the fallback for MaxFrameSize when an init response carries no COMM_BUFFER_SIZE. It is
        /// public, static and writable, so a change affects every instance.
        /// </summary>
        public static int DEFAULT_DATA_LENGTH = 2048;

        /// <summary>
        /// Shared zero-length array, used as the payload for frames that carry no data and as the
        /// starting value of ourRandomNumber and of the Mx and Zx values.
        /// </summary>
        private static readonly byte[] Empty = new byte[0];

        /// <summary>
        /// Only sent in the init request while isBufferRequestSupported is true; the fallback init
        /// request always passes false.
        /// </summary>
        public static bool usePostMessage = true;

        private static string UNABLE_PARSE_FIN_TXN = "Unable to parse the financial transaction.";

        private static string STATUS_KEY = "Status";

        /// <summary>
        /// Host connection opened on each ConnectRequest. It is null until the first one. While it
        /// is null, send, receive and disconnect requests are answered with error statuses.
        /// </summary>
        private InternetConnection internetConnection;

        private InternetConnectionCreator internetConnectionCreator;

        private readonly EftConnection connection;

        /// <summary>
        /// Static, so it is shared by every instance, and each constructor call replaces it. Post
        /// requests change its default Accept header on every use.
        /// </summary>
        private static HttpClient httpClient;

        /// <summary>
        /// Filled from TransactionResultPending in each successful init response and cleared once a
        /// recovered result parses. SetLogLevelResponse reads it to decide whether recovery follows
        /// the handshake.
        /// </summary>
        private bool isTransactionPending;

        /// <summary>
        /// True while a recovered result waits on a shared secret challenge. It decides whether the
        /// challenge outcome is reported with TransactionResultReady or with EndOfTransaction.
        /// </summary>
        private bool recovered;

        /// <summary>
        /// Set once a challenge request is queued. While it is true, DecodeFrame drops every frame
        /// except SharedSecretChallengeResponse, and each path that ends a transaction clears it
        /// again.
        /// </summary>
        private bool challengeSent;
        /// <summary>
        /// Set when the reader asks for a signature or sends its own challenge. A recovered result
        /// is then challenged even when it carries no receipts.
        /// </summary>
        private bool forceSSChallenge;

        /// <summary>
        /// Last parsed result, held here until a challenge response decides how it is delivered.
        /// </summary>
        private TransactionResult storedTransactionResult;

        /// <summary>
        /// Replaced with 32 new random bytes on each challenge request. It is later passed to
        /// Crypto.VerifyHmac together with the reader's Mx and Zx values and the shared secret.
        /// </summary>
        private byte[] ourRandomNumber;

        /// <summary>
        /// Limit passed to every Frame.Prepare call. Each successful init response resets it from
        /// COMM_BUFFER_SIZE, or to DEFAULT_DATA_LENGTH when the response lacks that key.
        /// </summary>
        public int MaxFrameSize {
            get;
            set;
        }

        /// <summary>
        /// Starts true and is cleared once the reader rejects the XML init request with
        /// EFT_INVALID_DATA, so the retry sends the plain form. Reset leaves it unchanged.
        /// </summary>
        private bool isBufferRequestSupported;

        /// <summary>
        /// Sets the TLS versions for the whole process and replaces the shared HttpClient.
        /// </summary>
        public EftBusinessLogic(EftConnection eftConnection, InternetConnectionCreator internetConnectionCreator)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11;
             httpClient = new HttpClient();
             this.connection = eftConnection;
             // Stays empty until HandleFrame sends the first SharedSecretChallengeRequest.
             ourRandomNumber = Empty;
            storedTransactionResult = new TransactionResult();
            this.internetConnectionCreator = internetConnectionCreator;
            // Holds until the first successful init response says otherwise.
            MaxFrameSize = DEFAULT_DATA_LENGTH;
            isBufferRequestSupported = true;
        }

        /// <summary>
        /// Fetched from the connection on each call. Every outgoing frame goes into its write
        /// queue, and TransactionDone on it marks the end of an exchange.
        /// </summary>
        public EftPostman GetPostman()
        {
            return connection.GetEftPostman();
        }

        public bool IsTransactionResultPending()
        {
            return isTransactionPending;
        }

        public EventHandler GetEventHandler()
        {
            return EventHandler.GetInstance();
        }

        /// <summary>
        /// Clears only the stored result and the challenge flags. isTransactionPending,
        /// MaxFrameSize, isBufferRequestSupported and the host connection keep their values.
        /// </summary>
        public void Reset()
        {
            storedTransactionResult = new TransactionResult();
            challengeSent = false;
            forceSSChallenge = false;
            recovered = false;
        }

        /// <summary>
        /// Starts the handshake chain: the init response leads to SetLogLevelRequest, and that
        /// response may lead to recovering a lost transaction.
        /// </summary>
        public void Init()
        {
            HandleFrame(Code.InitialisationRequest, null);
        }

        /// <summary>
        /// Returns the result of AddToWriteQueue, or false for codes that only log. The init,
        /// recovery, financial-init and log-info requests never read map, so null is accepted
        /// there, but every branch that calls map.TryGetValue needs a non-null map.
        /// </summary>
        public bool HandleFrame(Code code, Dictionary<String, Object> map)
        {
            Logger.Log(LogLevel.Full, "HandleFrame: " + code);

            // Every outgoing frame clears the waiting-for-signature state; only an incoming
            // SignatureRequiredRequest sets it again.
            connection.SetWaitingForSignature(false);
            bool ret = false;
            int statusResponse = 0; /* Assume success */
            switch (code)
            {
                case Code.InitialisationRequest:
                    byte[] data = null;
                    // XML is added while the reader is thought to support it. After one
                    // EFT_INVALID_DATA reply the request is rebuilt with no version, a zero length
                    // and usePostMessage false.
                    if (isBufferRequestSupported)
                    {
                        Logger.Log(LogLevel.Debug, "Init request with XML added. usePostMessage = " + usePostMessage);
                        data = EftCommandParser.BuildInitRequest("1.0", DEFAULT_DATA_LENGTH, usePostMessage);
                    }
                    else {
                        Logger.Log(LogLevel.Debug, "Init request without XML.");
                        data = EftCommandParser.BuildInitRequest(null, 0, false);
                    }
                    Frame frameInit = new Frame(code, data, EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame);
                    // As in every branch, the frame is prepared against the current MaxFrameSize,
                    // and whether it was queued becomes the return value.
                    ret = GetPostman().AddToWriteQueue(frameInit.Prepare(MaxFrameSize));
                    break;

                case Code.IdleStateRequest:
                    Frame frameDisplay = new Frame(code, EftCommandParser.BuildIdleStateRequest(map), EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame);
                    ret = GetPostman().AddToWriteQueue(frameDisplay.Prepare(MaxFrameSize));
                    break;

                case Code.SaleRequest:
                case Code.RefundRequest:
                case Code.SaleReversalRequest:
                case Code.RefundReversalRequest:
                    // If building the request from map throws an ArgumentException, the message is
                    // logged and false is returned, so nothing is queued and the exception does
                    // not reach the caller.
                    try
                    {
                        Frame frameSale = new Frame(code, EftCommandParser.BuildTransactionRequest(map), EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame);
                        ret = GetPostman().AddToWriteQueue(frameSale.Prepare(MaxFrameSize));
                    }
                    catch (ArgumentException e)
                    {
                        Logger.Log(LogLevel.Info, e.Message);
                        ret = false;
                    }
                    break;

                case Code.FinancialInitialisationRequest:
                case Code.RecoverLostTransactionRequest:
                    // These two requests carry an empty payload and use the two-argument Frame
                    // constructor.
                    Frame frameRecovery = new Frame(code, Empty);
                    ret = GetPostman().AddToWriteQueue(frameRecovery.Prepare(MaxFrameSize));
                    break;

                case Code.ConnectResponse:
                    // The status must be stored as a boxed Int32, because unboxing any other type
                    // throws InvalidCastException. A missing key keeps status 0.
                    if (map.TryGetValue(Util.DEFAULT_DATA_KEY, out Object statusConnectResponse)) statusResponse = (Int32)statusConnectResponse;
                    Frame frameConnectResponse = new Frame(code, Empty, (EftStatus)statusResponse, FrameTypeEnding.SingleFrame);
                    ret = GetPostman().AddToWriteQueue(frameConnectResponse.Prepare(MaxFrameSize));
                    break;

                case Code.SendResponse:
                case Code.DisconnectResponse:
                    if (map.TryGetValue(Util.DEFAULT_DATA_KEY, out Object statusFinalResponse)) statusResponse = (Int32)statusFinalResponse;
                    Frame frameFinalResponse = new Frame(code, Empty, (EftStatus)statusResponse, FrameTypeEnding.SingleFrame);
                    ret = GetPostman().AddToWriteQueue(frameFinalResponse.Prepare(MaxFrameSize));
                    break;

                case Code.ReceiveResponse:
                    // Unlike the other replies, the status comes from STATUS_KEY and the payload
                    // bytes come from DEFAULT_DATA_KEY, and either may be missing.
                    if (map.TryGetValue(STATUS_KEY, out Object statusReceiveResponse)) statusResponse = (Int32)statusReceiveResponse;
                    byte[] dataResponse = Empty;
                    if (map.TryGetValue(Util.DEFAULT_DATA_KEY, out Object dataReceiveResponse)) dataResponse = (byte[])dataReceiveResponse;
                    Frame frameReceiveResponse = new Frame(Code.ReceiveResponse, Empty, (EftStatus)statusResponse, FrameTypeEnding.SingleFrame);
                    // The payload is a 4-byte length followed by the bytes themselves. Five bytes
                    // read give a length of 5 followed by those 5 bytes, and no data gives a
                    // length of 0 alone.
                    frameReceiveResponse.AppendData(Util.IntToBinary(dataResponse.Length, 4));
                    frameReceiveResponse.AppendData(dataResponse);
                    ret = GetPostman().AddToWriteQueue(frameReceiveResponse.Prepare(MaxFrameSize));
                    break;

                case Code.SignatureRequiredResponse:
                    bool accepted = false;
                    // The value must be a boxed bool. False, or no value at all, answers with
                    // EFT_INVALID_SIGNATURE.
                    if (map.TryGetValue(Util.DEFAULT_DATA_KEY, out Object statusSignatureResponse)) accepted = (bool)statusSignatureResponse;
                    Frame frameSignature = new Frame(code, Empty, accepted ? EftStatus.EFT_SUCCESS : EftStatus.EFT_INVALID_SIGNATURE, FrameTypeEnding.SingleFrame);
                    ret = GetPostman().AddToWriteQueue(frameSignature.Prepare(MaxFrameSize));
                    break;

                case Code.SetLogLevelRequest:
                    Int32 levelValue = 0;
                    // The level is sent as a single byte, and a missing value sends 0.
                    if (map.TryGetValue(Util.DEFAULT_DATA_KEY, out var levelSetting)) levelValue = (Int32)levelSetting;
                    Frame frameLog = new Frame(code, Util.IntToBinary(levelValue, 1), EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame);
                    ret = GetPostman().AddToWriteQueue(frameLog.Prepare(MaxFrameSize));
                    break;

                case Code.SharedSecretChallengeResponse:
                    byte[] thisSessionsRandomNumber = new byte[0];
                    // The reader's random number comes from DecodeFrame's
                    // SharedSecretChallengeRequest case and is answered using the device's shared
                    // secret.
                    if (map.TryGetValue(Util.DEFAULT_DATA_KEY, out Object receivedBuffer)) thisSessionsRandomNumber = (byte[])receivedBuffer;

                    byte[] challengeResponseMessage = EftCommandParser.BuildSharedSecretChallengeResponse(connection.Device.SharedSecret, thisSessionsRandomNumber);

                    Frame frameChallengeResponse = new Frame(code, challengeResponseMessage, EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame);

                    ret = GetPostman().AddToWriteQueue(frameChallengeResponse.Prepare(MaxFrameSize));

                    break;

                case Code.SharedSecretChallengeRequest:
                    // Each challenge gets fresh bytes that overwrite the previous ones. The
                    // response is later verified against these bytes.
                    ourRandomNumber = com.calranix.util.Crypto.GetRandomBytes(32);
                    byte[] challengeMessage = EftCommandParser.BuildSharedSecretChallengeRequest(ourRandomNumber);

                    Frame frameChallenge = new Frame(code, challengeMessage, EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame);

                    ret = GetPostman().AddToWriteQueue(frameChallenge.Prepare(MaxFrameSize));
                    // From here on, DecodeFrame ignores every frame except a
                    // SharedSecretChallengeResponse until one of its paths clears this flag.
                    challengeSent = true;

                    break;
                // Nothing is queued for this code, so the call returns false.
                case Code.ResetLogInfoRequest:
                    Logger.Log(LogLevel.Debug, code + " has not been implemented");
                    break;
                case Code.GetLogInfoRequest:
                    Frame frameGetLogInfo = new Frame(code, Empty);
                    ret = GetPostman().AddToWriteQueue(frameGetLogInfo.Prepare(MaxFrameSize));
                    break;

               case Code.CommandRequest:
                    // A missing value sends an empty command. The value must be a string, because
                    // the cast from object throws otherwise.
                    string small_xml = "";
                    if (map.TryGetValue(Util.DEFAULT_DATA_KEY, out Object xmlData))
                    {
                        small_xml = (string)xmlData;
                        Logger.Log(LogLevel.Debug, "value: " + small_xml);
                    }

                    Frame commandFrame = new Frame(code, Util.StringToBytes(small_xml));

                    ret = GetPostman().AddToWriteQueue(commandFrame.Prepare(MaxFrameSize));
                    break;

                case Code.CardTokenizationRequest:
                    Frame frameTokenizationRequest = new Frame(code, EftCommandParser.BuildCardTokenizationRequest(map), EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame);
                    ret = GetPostman().AddToWriteQueue(frameTokenizationRequest.Prepare(MaxFrameSize));
                    break;

                // Both this and the default case queue nothing and return false.
                case Code.Unknown:
                    Logger.Log(LogLevel.Debug, code + ": what is happening?");
                    break;
                default:
                    Logger.Log(LogLevel.Debug, "Default code: what is happening?");
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Async only because the PostRequest branch awaits HttpClient; the other branches finish
        /// synchronously. Returns true when a frame was handled, or the result of the follow-up
        /// HandleFrame call when one is queued.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> DecodeFrame(Frame frame)
        {
            connection.SetWaitingForSignature(false);
            var ret = false;

            // While our challenge is outstanding, any other frame from the reader is dropped
            // unread and false is returned.
            if (challengeSent && frame.FrameCode != Code.SharedSecretChallengeResponse)
            {
                Logger.Log(LogLevel.Info, "Ignoring card reader because it hasn't authenticated itself properly");
                return false;
            }

            Logger.Log(LogLevel.Info, "Decoding: " + Codes.GetCode(frame.FrameCode));

            switch (frame.FrameCode)
            {
                // Incoming code
                case Code.InitialisationResponse:
                    if (frame.Status == EftStatus.EFT_SUCCESS)
                    {
                        // Only a connection still in Initializing moves to Connected; other states
                        // are left as they are.
                        if (connection.ConnectionStatus == ConnectionStatus.Initializing) connection.SetConnectionStatus(ConnectionStatus.Connected);

                        Logger.Log(LogLevel.Debug, "InitialisationResponse, EFT_SUCCESS");
                        var initMap = EftCommandParser.ParseInitialisationResponse(frame);
                        if (initMap.TryGetValue("COMM_BUFFER_SIZE", out string bufferSize))
                        {
                            // The value must be an integer; other text makes int.Parse throw out
                            // of DecodeFrame.
                            MaxFrameSize = int.Parse(bufferSize);
                        }
                        else
                        {
                            MaxFrameSize = DEFAULT_DATA_LENGTH;
                        }
                        // The flag is true only when the key exists and bool.Parse reads it as
                        // true, ignoring case. Text that is neither true nor false throws.
                        isTransactionPending = initMap.TryGetValue("TransactionResultPending", out string isPending) && bool.Parse(isPending);

                        // The next handshake step sends the log level held by HapiManager.
                        ret = HandleFrame(Code.SetLogLevelRequest, Util.SimpleDataMap(HapiManager.GetLogLevel()));
                    }
                    else if (frame.Status == EftStatus.EFT_INVALID_DATA)
                    {
                        Logger.Log(LogLevel.Debug, "InitialisationResponse, EFT_INVALID_DATA");
                        // Only one retry: the first EFT_INVALID_DATA resends init without XML, and
                        // a second one returns false. Any status other than success or invalid
                        // data also returns false with nothing sent.
                        if (isBufferRequestSupported)
                        {
                            isBufferRequestSupported = false;
                            ret = HandleFrame(Code.InitialisationRequest, null);
                        }
                        else
                        {
                            Logger.Log(LogLevel.Info, "Ignoring card reader because it hasn't authenticated itself properly");
                            ret = false;
                        }
                    }
                    break;

                case Code.IdleStateResponse:
                    var idleMap = EftCommandParser.ParseEventInfoResponse(frame);
                    foreach (KeyValuePair<string, string> entry in idleMap)
                    {
                        Logger.Log(LogLevel.Info, entry.Key + " " + entry.Value);
                    }
                    // The idle reply is logged and the postman is released, but the method returns
                    // false.
                    GetPostman().TransactionDone();
                    break;
                case Code.EventInfoResponse:
                    var statusMap = EftCommandParser.ParseEventInfoResponse(frame);
                    var statusInfo = new StatusInfo(statusMap);
                    // Each status update refreshes whether the connection may cancel, before the
                    // status event is raised.
                    connection.SetCancelAllowed(statusInfo.CancelAllowed);
                    GetEventHandler().CurrentTransactionStatus(statusInfo, connection.Device);
                    ret = true;
                    break;

                case Code.RecoverLostTransactionResponse:
                    switch (frame.Status)
                    {
                        case EftStatus.EFT_SHARED_SECRET_INVALID:
                            Logger.Log(LogLevel.Info, "Card reader was unable to authenticate us (mismatch in shared secrets).");
                            // Recovery failed on the shared secret: the application gets an
                            // invalid-secret result, and a financial initialisation request is
                            // sent next.
                            GetEventHandler().TransactionResultReady(new TransactionResult(Util.InvalidSSResult()), connection.Device);
                            challengeSent = false;
                            ret = HandleFrame(Code.FinancialInitialisationRequest, new Dictionary<string, object>());
                            break;
                        default:
                            Logger.Log(LogLevel.Info, "Authenticating pos.");
                            try
                            {
                                // Parsed successfully, the recovered result clears the pending
                                // flag. A parse failure stores an invalid-response result and
                                // leaves the flag set.
                                storedTransactionResult = new TransactionResult(EftCommandParser.ParseFinancialResponse(frame));
                                isTransactionPending = false;
                            }
                            catch (Exception)
                            {
                                Logger.Log(LogLevel.Debug, UNABLE_PARSE_FIN_TXN);
                                storedTransactionResult = new TransactionResult(Util.InvalidFinResponse());
                            }
                            // Example: a recovered result with a merchant receipt, or any result
                            // after a signature request or reader challenge, triggers our own
                            // challenge and is held until the answer arrives. A result with no
                            // receipts and no forced challenge is delivered at once.
                            if (forceSSChallenge || !String.IsNullOrEmpty(storedTransactionResult.MerchantReceipt) || !String.IsNullOrEmpty(storedTransactionResult.CustomerReceipt))
                            {
                                forceSSChallenge = false;
                                recovered = true;
                                ret = HandleFrame(Code.SharedSecretChallengeRequest, new Dictionary<string, object>());
                            }
                            else {
                                GetEventHandler().TransactionResultReady(storedTransactionResult, connection.Device);
                                challengeSent = false;
                                // No TransactionDone is called here; the postman is released when
                                // the GetLogInfoResponse arrives.
                                ret = HandleFrame(Code.GetLogInfoRequest, null);
                            }
                            break;
                    }
                    break;

                case Code.SaleResponse:
                case Code.RefundResponse:
                case Code.SaleReversalResponse:
                case Code.RefundReversalResponse:
                case Code.CardTokenizationResponse:
                    // Normal transaction replies are delivered at once through EndOfTransaction,
                    // without our own challenge.
                    switch (frame.Status)
                    {
                        case EftStatus.EFT_SHARED_SECRET_INVALID:
                            Logger.Log(LogLevel.Info, "Card reader was unable to authenticate us (mismatch in shared secrets).");
                            GetEventHandler().EndOfTransaction(new TransactionResult(Util.InvalidSSResult()), connection.Device);
                            challengeSent = false;
                            GetPostman().TransactionDone();
                            ret = HandleFrame(Code.FinancialInitialisationRequest, new Dictionary<string, object>());
                            break;
                        default:
                            Logger.Log(LogLevel.Info, "Authenticating pos.");

                            try
                            {
                                // Tokenization replies use their own parser, while sales, refunds
                                // and reversals share the financial parser.
                                if(frame.FrameCode == Code.CardTokenizationResponse)
                                {
                                    storedTransactionResult = new TransactionResult(EftCommandParser.ParseCardTokenizationResponse(frame));
                                }
                                else
                                {
                                    storedTransactionResult = new TransactionResult(EftCommandParser.ParseFinancialResponse(frame));
                                }
                                
                            }
                            catch (Exception)
                            {
                                Logger.Log(LogLevel.Debug, UNABLE_PARSE_FIN_TXN);
                                storedTransactionResult = new TransactionResult(Util.InvalidFinResponse());
                            }
                            GetEventHandler().EndOfTransaction(storedTransactionResult, connection.Device);
                            challengeSent = false;
                            GetPostman().TransactionDone();
                            ret = true;
                            break;
                    }
                    break;

                case Code.FinancialInitialisationResponse:
                    try
                    {
                        // A parse failure stores an invalid result but raises no event; the
                        // postman is released either way.
                        storedTransactionResult = new TransactionResult(EftCommandParser.ParseFinancialResponse(frame));
                        GetEventHandler().EndOfTransaction(storedTransactionResult, connection.Device);
                        challengeSent = false;
                    }
                    catch (Exception)
                    {
                        Logger.Log(LogLevel.Debug, UNABLE_PARSE_FIN_TXN);
                        storedTransactionResult = new TransactionResult(Util.InvalidFinResponse());
                    }
                    GetPostman().TransactionDone();
                    ret = true;
                    break;

                case Code.ConnectRequest:
                    Device hostDevice = EftCommandParser.ParseHostConnect(frame);
                    Logger.Log(LogLevel.Debug, "Connecting to: " + hostDevice.Id + ":" + hostDevice.Port);

                    EftStatus state = EftStatus.EFT_CONNECT_ERROR;

                    // Any earlier host connection is disposed before the creator supplies a new
                    // one for the host the reader named.
                    if (internetConnection != null)
                    {
                        internetConnection.Dispose();
                    }
                    internetConnection = internetConnectionCreator.GetInternetConnection(hostDevice);

                    // If the creator returns null, or Open fails, the reader is told
                    // EFT_CONNECT_ERROR.
                    if (internetConnection != null)
                    {
                        internetConnection.Device = hostDevice;
                        state = internetConnection.Open() ? EftStatus.EFT_SUCCESS : EftStatus.EFT_CONNECT_ERROR;
                    }

                    ret = HandleFrame(Code.ConnectResponse, Util.SimpleDataMap((int)state));
                    break;

                case Code.SendRequest:
                    bool ok = false;
                    if (internetConnection != null)
                    {
                        HostData data = EftCommandParser.ParseHostSend(frame);
                        // The reader gives the timeout in seconds, which is converted to
                        // milliseconds: 30 becomes 30000.
                        var timeout = data.Timeout * 1000;
                        internetConnection.SetWriteTimeout(timeout);
                        ok = internetConnection.Write(data.Data);
                    }
                    state = ok ? EftStatus.EFT_SUCCESS : EftStatus.EFT_SENDING_ERROR;
                    ret = HandleFrame(Code.SendResponse, Util.SimpleDataMap((int)state));
                    break;

                case Code.ReceiveRequest:
                    if (internetConnection != null)
                    {
                        var timeout = EftCommandParser.ParseHostReceive(frame).Timeout * 1000;
                        byte[] recvbuff = new byte[1024];
                        MemoryStream stream = new MemoryStream();
                        state = EftStatus.EFT_SUCCESS;
                        internetConnection.SetReadTimeout(timeout);

                        int bytes;
                        // Reads in 1024-byte chunks until Read returns 0. For example, reads of
                        // 1024, 300 and 0 collect 1324 bytes.
                        do
                        {
                            bytes = internetConnection.Read(recvbuff);
                            stream.Write(recvbuff, 0, bytes);
                        } while (bytes > 0);

                        byte[] readBytes = stream.ToArray();
                        // If nothing was read, the reply still goes out, with a zero length and
                        // EFT_RECEIVING_ERROR.
                        if (readBytes.Length == 0)
                        {
                            state = EftStatus.EFT_RECEIVING_ERROR;
                        }

                        Dictionary<String, Object> dictionary = Util.SimpleDataMap(readBytes);
                        dictionary.Add(STATUS_KEY, (int)state);
                        ret = HandleFrame(Code.ReceiveResponse, dictionary);
                    }
                    else {
                        // Without a host connection the reply carries EFT_PROCESSING_ERROR and no
                        // data.
                        Dictionary<String, Object> dictionary = new Dictionary<String, Object>();
                        state = EftStatus.EFT_PROCESSING_ERROR;
                        dictionary.Add(STATUS_KEY, (int)state);
                        ret = HandleFrame(Code.ReceiveResponse, dictionary);
                    }
                    break;

                case Code.DisconnectRequest:
                    // The status stays a processing error unless an existing connection closes
                    // successfully.
                    state = EftStatus.EFT_PROCESSING_ERROR;
                    if (internetConnection != null)
                    {
                        state = internetConnection.Close() ? EftStatus.EFT_SUCCESS : EftStatus.EFT_PROCESSING_ERROR;
                        internetConnection.Dispose();
                    }
                    ret = HandleFrame(Code.DisconnectResponse, Util.SimpleDataMap((int)state));
                    break;
                case Code.PostRequest:
                    Logger.Log(LogLevel.Debug, "Processing PostRequest");

                    // The payload is a raw HTTP request. The header block ends at the first blank
                    // line, and the body is whatever follows it.
                    PostData postData = EftCommandParser.ParseHostPost(frame);

                    //clean headers
                    string headers_str = System.Text.Encoding.Default.GetString(postData.Data).Split(
                        new[] { "\r\n\r\n" }, StringSplitOptions.None)[0];

                    // The first header line is the request line, and its second space-separated
                    // token is used as the path.
                    string[] splits = headers_str.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    int headers_len = headers_str.Length;
                    string[] url_splits = splits[0].Split(new[] { " " }, StringSplitOptions.None);

                    // Four bytes are added for the blank-line separator. Example: 100 bytes with a
                    // 60-character header block give a body starting at 64 and 36 bytes long. With
                    // no blank line, the whole text counts as headers and the check fails.
                    if (headers_len + 4 > postData.Data.Length || url_splits.Length < 2)
                    {
                        Logger.Log(LogLevel.Debug, "Malformed post request received from the card reader");

                        Dictionary<String, Object> dictionary = new Dictionary<String, Object>();
                        state = EftStatus.EFT_PROCESSING_ERROR;
                        dictionary.Add(STATUS_KEY, (int)state);
                        // Malformed or failed posts are answered with a ReceiveResponse frame,
                        // because the reader expects that code after a post.
                        ret = HandleFrame(Code.ReceiveResponse, dictionary);
                        break;
                    }
                    
                    byte[] message_data = new byte[postData.Data.Length - (headers_len + 4)];
                    Array.Copy(postData.Data, headers_len + 4, message_data, 0, postData.Data.Length - (headers_len + 4));

                    string url = url_splits[1];

                    // Only HTTPS is used. The port is written out only when it is not 443: with
                    // port 8443, ':8443' goes between the host and the path.
                    var query_url = "https://" + postData.MainHost;

                    if(postData.MainPort != 443){
                        query_url += ":" + postData.MainPort;
                    }
                    query_url += url;

                    Logger.Log(LogLevel.Debug, "http request: " + query_url);

                    ByteArrayContent byteContent = new ByteArrayContent(message_data);
                    Logger.Log(LogLevel.Debug, byteContent.Headers.ToString());

                    httpClient.DefaultRequestHeaders.Accept.Clear();
                    httpClient.DefaultRequestHeaders.Accept.Add(
                        new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("*/*"));

                    byteContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                    try{
                        var response = await httpClient.PostAsync(query_url, byteContent);
                        Logger.Log(LogLevel.Debug, response.ToString());
                        EftStatus eft_status = EftStatus.EFT_SUCCESS;

                        // Only the status line and a blank line are rebuilt; response headers are
                        // not passed on. For example, a 200 reply starts with HTTP/1.1 200 OK and
                        // then CRLF CRLF.
                        var combResp = "HTTP/1.1 " + (short)response.StatusCode + " " + response.ReasonPhrase + "\r\n\r\n";
                        Logger.Log(LogLevel.Debug, combResp);
                        byte[] byte_buffer = System.Text.Encoding.UTF8.GetBytes(combResp);

                        //SSL tlsv fix for windows xp 
                        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11;
                        var responseBody = await response.Content.ReadAsByteArrayAsync();
                        var alloc_buff = new byte[byte_buffer.Length + responseBody.Length];

                        Array.Copy(byte_buffer, alloc_buff, byte_buffer.Length);

                        // An empty body still sends the status line to the reader, but flagged
                        // EFT_RECEIVING_ERROR.
                        if(responseBody.Length != 0){
                            Array.Copy(responseBody, 0, alloc_buff, byte_buffer.Length, responseBody.Length);
                        }
                        else{
                            eft_status = EftStatus.EFT_RECEIVING_ERROR;
                        }

                        Dictionary<String, Object> dictionary = Util.SimpleDataMap(alloc_buff);
                        dictionary.Add(STATUS_KEY, (int)eft_status);
                        ret = HandleFrame(Code.ReceiveResponse, dictionary);
                    }catch(Exception e){
                        Logger.Log(LogLevel.Debug, "Caught exception in post code: "+e.ToString());

                        Dictionary<String, Object> dictionary = new Dictionary<String, Object>();
                        state = EftStatus.EFT_PROCESSING_ERROR;
                        dictionary.Add(STATUS_KEY, (int)state);
                        ret = HandleFrame(Code.ReceiveResponse, dictionary);
                    }
                    break;
                case Code.SignatureRequiredRequest:
                    // A signature step forces a later challenge if this result is recovered. The
                    // reader's answer is built by HandleFrame's SignatureRequiredResponse case.
                    forceSSChallenge = true;
                    var signatureMap = EftCommandParser.ParseSignatureRequest(frame);
                    connection.SetWaitingForSignature(true);
                    GetEventHandler().SignatureRequired(new SignatureRequest(signatureMap), connection.Device);
                    ret = true;
                    break;

                case Code.SetLogLevelResponse:
                    Console.Write("Code.SetLogLevelResponse\n");
                    Logger.Log(LogLevel.Info, "Succesfully set the logging level");
                    // The end of the handshake: a pending result is recovered automatically when
                    // the settings allow it. Otherwise the application is told a result is
                    // pending, and the postman is released.
                    if (isTransactionPending)
                    {
                        Logger.Log(LogLevel.Full, "There is a pending TransactionResult.");
                        if (HapiManager.Settings.AutoRecoverTransactionResult)
                        {
                            Logger.Log(LogLevel.Full, "Auto recovering the TransactionResult");
                            ret = HandleFrame(Code.RecoverLostTransactionRequest, new Dictionary<string, object>());
                        }
                        else
                        {
                            Logger.Log(LogLevel.Full, "Not auto recovering the TransactionResult. Set HapiManager.Settings.AutoRecoverTransactionResult to true to recover the transaction automatically.");
                            GetEventHandler().PendingTransactionResult(connection.Device);
                            GetPostman().TransactionDone();
                        }
                    }
                    else
                    {
                        GetPostman().TransactionDone();
                    }
                    break;
                case Code.ResetLogInfoResponse:
                    Logger.Log(LogLevel.Info, frame.FrameCode + " has not been implemented");
                    break;
                case Code.GetLogInfoResponse:
                    GetEventHandler().DeviceLogsReady(EftCommandParser.ParseLogResponse(frame), connection.Device);
                    GetPostman().TransactionDone();
                    ret = true;
                    break;

                case Code.SharedSecretChallengeRequest:
                    // The reader challenging us also forces our own challenge on a later recovered
                    // result. We answer with its random number signed using our shared secret.
                    forceSSChallenge = true;
                    byte[] cardReadersRandomNumber = EftCommandParser.ParseSharedSecretChallengeRequest(frame);
                    ret = HandleFrame(Code.SharedSecretChallengeResponse, Util.SimpleDataMap(cardReadersRandomNumber));

                    break;

            case Code.SharedSecretChallengeResponse:
                    Dictionary<String, Object> responseMap = new Dictionary<String, Object>();
                    try
                    {
                        // If parsing throws, the map stays empty, so Mx and Zx stay empty and the
                        // HMAC check below runs with them.
                        responseMap = EftCommandParser.ParseSharedSecretChallengeResponse(frame);
                    }
                    catch (Exception)
                    {
                        Logger.Log(LogLevel.Debug, "This exception is handled. Card reader has not been configured with a shared secret");
                    }
                    byte[] mx = Empty;
                    byte[] zx = Empty;

                    if (responseMap.TryGetValue(ParsingRules.Name(ParsingRule.Mx_INFO_DATA), out Object mxValue)) mx = (byte[])mxValue;
                    if (responseMap.TryGetValue(ParsingRules.Name(ParsingRule.Zx_INFO_DATA), out Object zxValue)) zx = (byte[])zxValue;

                    // The device's shared secret is stored as hex and converted to bytes for the
                    // check.
                    if (!com.calranix.util.Crypto.VerifyHmac(ourRandomNumber, mx, zx, Util.HexToBytes(connection.Device.SharedSecret)))
                    {
                        Logger.Log(LogLevel.Info, "Card reader failed to authenticate it self properly. We will now ignore the card reader");
                        // In this case don't make the developer unable to create new transactions by emitting EndOfTransaction on a thread that has unpredictable timing
                        if (recovered)
                        {
                            GetEventHandler().TransactionResultReady(new TransactionResult(Util.TamperedCardReader()), connection.Device);
                            recovered = false;
                        }
                        else
                        {
                            GetEventHandler().EndOfTransaction(new TransactionResult(Util.TamperedCardReader()), connection.Device);
                        }
                        // In this case we cancel whatever transaction we are in and silently ignore this.
                        challengeSent = false;
                        GetPostman().TransactionDone();
                        ret = HandleFrame(Code.FinancialInitialisationRequest, new Dictionary<string, object>());
                        break;

                    }
                    Logger.Log(LogLevel.Info, "Card reader authenticated.");
                    // After a successful check, the held result is delivered through the same
                    // event it would have used without the challenge.
                    if (recovered)
                    {
                        GetEventHandler().TransactionResultReady(storedTransactionResult, connection.Device);
                        recovered = false;
                    }
                    else{
                        GetEventHandler().EndOfTransaction(storedTransactionResult, connection.Device);
                    }
                    challengeSent = false;
                    GetPostman().TransactionDone();

                    ret = true;
                    break;

                case Code.CommandResponse:
                    // Only a successful command reply is parsed and dispatched; the result of
                    // handleCommandResponse is ignored, and the postman is released either way.
                    if(frame.Status == EftStatus.EFT_SUCCESS){
                        Logger.Log(LogLevel.Info, "Command processed successfully");
                        
                        var commResponseMap = EftCommandParser.ParseCommandResponse(frame);
                        handleCommandResponse(commResponseMap);
                    }
                    else
                    {
                        Logger.Log(LogLevel.Info, "Command not processed");
                    }
                    GetPostman().TransactionDone();
                    ret = true;
                    break;

                default:
                    Logger.Log(LogLevel.Debug, frame.FrameCode + " unknown!!!!");
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Dispatches a parsed command reply on its topLevelElement value and returns whether it
        /// produced a report. The report, status and Bluetooth-name replies each raise ReportResult
        /// with their own result type.
        /// </summary>
        private bool handleCommandResponse(Dictionary<String, String> xml_map){
            if (xml_map.ContainsKey("topLevelElement"))
            {
                string topLevelElement = xml_map["topLevelElement"];
                switch(topLevelElement){
                    case "getReportResponse":
                        Logger.Log(LogLevel.Info, "getReportResponse handler");
                        // StatusMessage must be present, because the indexer throws
                        // KeyNotFoundException otherwise. It is compared ignoring case, so SUCCESS
                        // also passes, but Data must also exist.
                        if (xml_map["StatusMessage"].Equals("Success", StringComparison.OrdinalIgnoreCase) && xml_map.ContainsKey("Data"))
                        {
                            GetEventHandler().ReportResult(TypeOfResult.EMVCONFIGURATION, xml_map["Data"], null, connection.Device);
                            return true;
                        }
                        else
                        {
                            Logger.Log(LogLevel.Info, "getReportResponse received but no valid data");
                            return false;
                        }
                            
                    case "getStatusResponse":
                        DeviceStatus deviceInfo = new DeviceStatus(xml_map);
                        GetEventHandler().ReportResult(TypeOfResult.STATUS, null, deviceInfo, connection.Device);
                        return true;

                    case "getBluetoothNameResponse":
                        DeviceStatus btRespose = new DeviceStatus(xml_map);
                        GetEventHandler().ReportResult(TypeOfResult.BLUETOOTHNAME, null, btRespose, connection.Device);
                        return true;

                    default:
                        break;
                }
            }

            // Reached when topLevelElement is missing or names an element this switch does not
            // handle.
            Logger.Log(LogLevel.Info, "Error, invalid xml in command response");
            return false;
        }
    }
}
