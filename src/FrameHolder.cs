using System;
using System.Collections.Generic;
using System.Globalization;

namespace com.calranix.api
{
    /// <summary>
    /// The frames the simulator sends, laid out as a terminal sends them. Each property builds a
    /// new frame. Responses carry a status; the terminal's own requests carry none.
    /// </summary>
    static class FrameHolder
    {
        public const byte DLE = (byte) Frame.ControlCharacters.DLE;
        public const byte ACK = (byte) Frame.ControlCharacters.ACK;
        public const byte NACK = (byte) Frame.ControlCharacters.NAK;

        private const string SerialNumber = "100200300400";
        private const string ApplicationName = "SIMULATR";
        private const string ApplicationVersion = "100";
        private const string HostName = "localhost";
        private const int HostPort = 443;
        private const int HostTimeout = 30;
        private const int HostId = 1;
        private const int SignatureTimeout = 60;

        public static Frame InitResponse
        {
            get
            {
                return new Frame(Code.InitialisationResponse, EftCommandParser.MagicBuilder(new List<BuildingRule> {
                    new BuildingRule(ParsingRule.COMM_BUFFER_SIZE, SimulationConnection.FrameSize, true),
                    new BuildingRule(ParsingRule.SERIAL_NUMBER, SerialNumber, true),
                    new BuildingRule(ParsingRule.PUBLIC_KEY_VER, 1, true),
                    new BuildingRule(ParsingRule.EMV_PARAM_VER, 1, true),
                    new BuildingRule(ParsingRule.GENERAL_PARAM_VER, 1, true),
                    new BuildingRule(ParsingRule.MANUFACTURER_CODE, 1, true),
                    new BuildingRule(ParsingRule.MODEL_CODE, 1, true),
                    new BuildingRule(ParsingRule.APPLICATION_NAME, ApplicationName, true),
                    new BuildingRule(ParsingRule.APPLICATION_VERSION, ApplicationVersion, true),
                    new BuildingRule(ParsingRule.EFT_DETAIL_DATA_LENGTH, null, true),
                    new BuildingRule(ParsingRule.EFT_DETAIL_DATA, null, false)
                }), EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame);
            }
        }

        public static Frame EventInfoAuthentication { get { return EventInfo(EftStatus.EFT_SHARED_SECRET_AUTH, "Authenticating", false); } }
        public static Frame EventInfoWaitingForCard { get { return EventInfo(EftStatus.EFT_WAITING_CARD, "Present card", true); } }
        public static Frame EventInfoWaitingForPin { get { return EventInfo(EftStatus.EFT_PIN_INPUT, "Enter PIN", true); } }
        public static Frame EventInfoPinVerified { get { return EventInfo(EftStatus.EFT_PIN_INPUT_COMPLETED, "PIN entered", false); } }
        public static Frame EventInfoAmountValidation { get { return EventInfo(EftStatus.EFT_AMOUNT_VALIDATION, "Confirm amount", true); } }
        public static Frame EventInfoConnectingToHost { get { return EventInfo(EftStatus.EFT_WAITING_HOST_CONNECT, "Connecting to host", false); } }
        public static Frame EventInfoSendingData { get { return EventInfo(EftStatus.EFT_WAITING_HOST_SEND, "Sending to host", false); } }
        public static Frame EventInfoWaitingData { get { return EventInfo(EftStatus.EFT_WAITING_HOST_RECEIVE, "Waiting for host", false); } }
        public static Frame EventInfoDisconnecting { get { return EventInfo(EftStatus.EFT_WAITING_HOST_DISCONNECT, "Disconnecting from host", false); } }
        public static Frame EventInfoWaitingForSignature { get { return EventInfo(EftStatus.EFT_WAITING_SIGNATURE, "Waiting for signature", false); } }

        private static Frame EventInfo(EftStatus status, string message, bool cancelAllowed)
        {
            Dictionary<string, object> detail = new Dictionary<string, object> {
                {XmlTags.Tag(XmlTag.StatusMessage), message},
                {XmlTags.Tag(XmlTag.CancelAllowed), cancelAllowed.ToString()}
            };
            return new Frame(Code.EventInfoResponse, Detail("EventInfo", detail), status, FrameTypeEnding.SingleFrame);
        }

        /// <summary>
        /// H000: host name length and name, port, timeout in seconds.
        /// </summary>
        public static Frame ConnectToHost
        {
            get
            {
                return new Frame(Code.ConnectRequest, EftCommandParser.MagicBuilder(new List<BuildingRule> {
                    new BuildingRule(ParsingRule.REMOTE_ADD_LENGTH, null, true),
                    new BuildingRule(ParsingRule.REMOTE_ADD, HostName, true),
                    new BuildingRule(ParsingRule.REMOTE_PORT, HostPort, true),
                    new BuildingRule(ParsingRule.TIMEOUT, HostTimeout, true)
                }));
            }
        }

        /// <summary>
        /// H010: id, data length, then the data for the host.
        /// </summary>
        public static Frame SendRequest
        {
            get
            {
                byte[] data = Util.StringToBytes("AUTHORISATION REQUEST");
                Frame frame = new Frame(Code.SendRequest, Util.IntToBinary(HostId, 2));
                frame.AppendData(Util.IntToBinary(data.Length, 2));
                frame.AppendData(data);
                return frame;
            }
        }

        /// <summary>
        /// H020, the terminal asking for the host's answer: id, timeout in seconds.
        /// </summary>
        public static Frame ReceiveResponse
        {
            get
            {
                Frame frame = new Frame(Code.ReceiveRequest, Util.IntToBinary(HostId, 2));
                frame.AppendData(Util.IntToBinary(HostTimeout, 2));
                return frame;
            }
        }

        public static Frame Disconnect
        {
            get { return new Frame(Code.DisconnectRequest, Util.Empty); }
        }

        /// <summary>
        /// R020: the 2-byte length, then the random number the POS must answer.
        /// </summary>
        public static Frame CreateSharedSecretChallenge(byte[] random)
        {
            Frame frame = new Frame(Code.SharedSecretChallengeRequest, Util.IntToBinary(random.Length, ParsingRules.Length(ParsingRule.RANDOM_NUMBER_LENGTH)));
            frame.AppendData(random);
            return frame;
        }

        /// <summary>
        /// The response of the transaction type, UNDEFINED being financial initialisation; a
        /// recovered result is a RecoverLostTransactionResponse.
        /// </summary>
        public static Frame CreateFinancialResult(int amount, string originalTransactionId, TransactionType type, Currency currency, FinancialStatus status, VerificationMethod cvm, bool recovered)
        {
            Code code;
            switch (type)
            {
                case TransactionType.SALE:
                    code = Code.SaleResponse;
                    break;
                case TransactionType.REFUND:
                    code = Code.RefundResponse;
                    break;
                case TransactionType.VOID_SALE:
                    code = Code.SaleReversalResponse;
                    break;
                case TransactionType.VOID_REFUND:
                    code = Code.RefundReversalResponse;
                    break;
                default:
                    code = Code.FinancialInitialisationResponse;
                    break;
            }
            if (recovered)
            {
                code = Code.RecoverLostTransactionResponse;
            }

            string transactionId = Guid.NewGuid().ToString("N");
            string receipt = type + " " + amount + " " + currency + " " + status + " " + cvm;
            Dictionary<string, object> detail = new Dictionary<string, object> {
                {XmlTags.Tag(XmlTag.StatusMessage), status.ToString()},
                {XmlTags.Tag(XmlTag.TransactionType), type.ToString()},
                {XmlTags.Tag(XmlTag.FinancialStatus), status.ToString()},
                {XmlTags.Tag(XmlTag.RequestedAmount), amount.ToString(CultureInfo.InvariantCulture)},
                {XmlTags.Tag(XmlTag.TotalAmount), amount.ToString(CultureInfo.InvariantCulture)},
                {XmlTags.Tag(XmlTag.Currency), Currencies.GetSendableCurrencyCode(currency)},
                {XmlTags.Tag(XmlTag.TransactionID), transactionId},
                {XmlTags.Tag(XmlTag.EFTTransactionID), transactionId},
                {XmlTags.Tag(XmlTag.OriginalEFTTransactionID), originalTransactionId},
                {XmlTags.Tag(XmlTag.EFTTimestamp), DateTime.Now.ToString("yyyyMMddHHmmss")},
                {XmlTags.Tag(XmlTag.AuthorisationCode), status == FinancialStatus.AUTHORISED ? transactionId.Substring(0, 6).ToUpper() : ""},
                {XmlTags.Tag(XmlTag.CVM), cvm.ToString()},
                {XmlTags.Tag(XmlTag.CardEntryType), CardEntryType.ICC.ToString()},
                {XmlTags.Tag(XmlTag.RecoveredTransaction), recovered.ToString()}
            };
            return new Frame(code, EftCommandParser.MagicBuilder(new List<BuildingRule> {
                new BuildingRule(ParsingRule.FINANCIAL_STATUS, (int) status, true),
                new BuildingRule(ParsingRule.AUTHORISED_AMOUNT, status == FinancialStatus.AUTHORISED ? amount : 0, true),
                new BuildingRule(ParsingRule.TRANSACTION_ID_LENGTH, null, true),
                new BuildingRule(ParsingRule.TRANSACTION_ID, transactionId, true),
                new BuildingRule(ParsingRule.MERCHANT_RECEIPT_LENGTH, null, true),
                new BuildingRule(ParsingRule.MERCHANT_RECEIPT_DATA, "MERCHANT COPY " + receipt, true),
                new BuildingRule(ParsingRule.CUSTOMER_RECEIPT_LENGTH, null, true),
                new BuildingRule(ParsingRule.CUSTOMER_RECEIPT_DATA, "CUSTOMER COPY " + receipt, true),
                new BuildingRule(ParsingRule.EFT_DETAIL_DATA_LENGTH, null, true),
                new BuildingRule(ParsingRule.EFT_DETAIL_DATA, Parser.MapToXml("FinancialTransactionResponse", detail), false)
            }), EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame);
        }

        /// <summary>
        /// R010: the merchant receipt to sign, and the detail XML with the timeout.
        /// </summary>
        public static Frame CreateSignatureRequest(int amount, TransactionType type, Currency currency)
        {
            Dictionary<string, object> detail = new Dictionary<string, object> {
                {XmlTags.Tag(XmlTag.Timeout), SignatureTimeout.ToString(CultureInfo.InvariantCulture)}
            };
            return new Frame(Code.SignatureRequiredRequest, EftCommandParser.MagicBuilder(new List<BuildingRule> {
                new BuildingRule(ParsingRule.MERCHANT_RECEIPT_LENGTH, null, true),
                new BuildingRule(ParsingRule.MERCHANT_RECEIPT_DATA, "MERCHANT COPY " + type + " " + amount + " " + currency + " PLEASE SIGN", true),
                new BuildingRule(ParsingRule.EFT_DETAIL_DATA_LENGTH, null, true),
                new BuildingRule(ParsingRule.EFT_DETAIL_DATA, Parser.MapToXml("SignatureRequest", detail), false)
            }));
        }

        public static Frame InvalidSharedSecretResponse
        {
            get { return new Frame(Code.SaleResponse, Util.Empty, EftStatus.EFT_SHARED_SECRET_INVALID, FrameTypeEnding.SingleFrame); }
        }

        public static Frame SetLogLevelResponse
        {
            get { return new Frame(Code.SetLogLevelResponse, Util.Empty, EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame); }
        }

        public static Frame LogInfoResponse
        {
            get
            {
                return new Frame(Code.GetLogInfoResponse, EftCommandParser.MagicBuilder(new List<BuildingRule> {
                    new BuildingRule(ParsingRule.LOGGING_INFO_LENGTH, null, true),
                    new BuildingRule(ParsingRule.LOGGING_INFO, "Simulator " + SerialNumber + " " + ApplicationName + " v" + ApplicationVersion + ": no errors logged", false)
                }), EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame);
            }
        }

        /// <summary>
        /// C001: the simulator answers every command with its status.
        /// </summary>
        public static Frame CommandResponse
        {
            get
            {
                Dictionary<string, object> status = new Dictionary<string, object> {
                    {XmlTags.Tag(XmlTag.StatusMessage), "Success"},
                    {XmlTags.Tag(XmlTag.SerialNumber), SerialNumber},
                    {XmlTags.Tag(XmlTag.BatteryStatus), "100"},
                    {XmlTags.Tag(XmlTag.BatterymV), "4200"},
                    {XmlTags.Tag(XmlTag.BatteryCharging), "false"},
                    {XmlTags.Tag(XmlTag.ExternalPower), "true"},
                    {XmlTags.Tag(XmlTag.ApplicationName), ApplicationName},
                    {XmlTags.Tag(XmlTag.ApplicationVersion), ApplicationVersion}
                };
                return new Frame(Code.CommandResponse, Util.StringToBytes(Parser.MapToXml("getStatusResponse", status)), EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame);
            }
        }

        private static byte[] Detail(string root, Dictionary<string, object> detail)
        {
            return EftCommandParser.MagicBuilder(new List<BuildingRule> {
                new BuildingRule(ParsingRule.EFT_DETAIL_DATA_LENGTH, null, true),
                new BuildingRule(ParsingRule.EFT_DETAIL_DATA, Parser.MapToXml(root, detail), false)
            });
        }
    }
}
