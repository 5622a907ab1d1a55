using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using System.Threading;
using com.calranix.api;
using Xunit;

namespace Hapi.Tests
{
    public class BluetoothTests
    {
        [Fact]
        public void ConnectsToAReaderInRangeThenDisconnects()
        {
            using (TerminalStandIn terminal = new TerminalStandIn("PINPAD 1", "0011223344A1"))
            using (Session session = new Session(terminal.Device))
            {
                session.Connect();
                session.Listener.WaitFor<ConnectionStatus>("Connection", s => s == ConnectionStatus.Initializing);
                Assert.Equal(new[] { Code.InitialisationRequest, Code.SetLogLevelRequest }, terminal.Requests.ConvertAll(f => f.FrameCode));

                Assert.True(session.Hapi.Disconnect());
                session.Listener.WaitFor<ConnectionStatus>("Connection", s => s == ConnectionStatus.Disconnected);
            }
        }

        [Fact]
        public void ConnectToAReaderNotInRangeReturnsFalse()
        {
            Device device = new Device("PINPAD 9", "0011223344A9", "", ConnectionMethod.BLUETOOTH, 30);
            using (Session session = new Session(device))
            {
                Assert.False(session.Hapi.Connect(device));
                session.Listener.WaitFor<ConnectionStatus>("Connection", s => s == ConnectionStatus.Disconnected);
                Assert.DoesNotContain(ConnectionStatus.Connected, session.Listener.All<ConnectionStatus>("Connection"));
            }
        }

        [Fact]
        public void TokenizeCardEndsWithTheTokenTheReaderSent()
        {
            using (TerminalStandIn terminal = new TerminalStandIn("PINPAD 2", "0011223344A2"))
            using (Session session = new Session(terminal.Device))
            {
                terminal.Respond = request => request.FrameCode != Code.CardTokenizationRequest ? null
                    : TerminalStandIn.DetailResponse(Code.CardTokenizationResponse, "CardTokenizationResponse",
                        new Dictionary<string, object> { { "StatusMessage", "Success" }, { "CardToken", "tok_4242" } });
                session.Connect();

                Assert.True(session.Hapi.TokenizeCard());

                TransactionResult result = session.Listener.WaitFor<TransactionResult>("End");
                Assert.Equal("tok_4242", result.CardToken);
                Frame request = terminal.WaitForRequest(Code.CardTokenizationRequest);
                Assert.Contains("<CardTokenizationRequest>", Encoding.UTF8.GetString(request.GetData()));
            }
        }

        [Fact]
        public void PendingResultIsAnnouncedAndRecoveredOnRequest()
        {
            Assert.False(HapiManager.Settings.AutoRecoverTransactionResult);
            using (TerminalStandIn terminal = new TerminalStandIn("PINPAD 3", "0011223344A3"))
            using (Session session = new Session(terminal.Device))
            {
                terminal.TransactionResultPending = true;
                terminal.Respond = request =>
                    request.FrameCode == Code.RecoverLostTransactionRequest ? RecoveredSale(1250)
                    : request.FrameCode == Code.GetLogInfoRequest ? new Frame(Code.GetLogInfoResponse, new byte[] { 0, 0, 0, 0 }, EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame)
                    : null;
                session.Connect();

                session.Listener.WaitFor<Device>("Pending");
                Assert.True(HapiManager.IsTransactionResultPending());

                Assert.True(session.Hapi.GetPendingTransaction());

                TransactionResult result = session.Listener.WaitFor<TransactionResult>("Ready");
                terminal.WaitForRequest(Code.RecoverLostTransactionRequest);
                Assert.True(result.RecoveredTransaction);
                Assert.Equal(FinancialStatus.AUTHORISED, result.FinStatus);
                Assert.Equal(new BigInteger(1250), result.TotalAmount);
                Assert.False(HapiManager.IsTransactionResultPending());
                session.WaitIdle();
            }
        }

        [Fact]
        public void ALinkDroppedMidMessageIsSeenAndConnectOpensItAgain()
        {
            using (TerminalStandIn terminal = new TerminalStandIn("PINPAD 4", "0011223344A4"))
            using (Session session = new Session(terminal.Device))
            {
                session.Connect();
                terminal.DropLink(Constants.DLE, Constants.STX, (byte) 'R');
                session.Listener.WaitFor<ConnectionStatus>("Connection", s => s == ConnectionStatus.Disconnected, 15000);

                // Out of range now, so a Connect that really opens the link fails.
                Assert.False(session.Hapi.Connect(terminal.Device));
            }
        }

        [Fact]
        public void AnAnswerThatCannotBeDecodedEndsTheExchange()
        {
            using (TerminalStandIn terminal = new TerminalStandIn("PINPAD 5", "0011223344A5"))
            using (Session session = new Session(terminal.Device))
            {
                terminal.Respond = request => request.FrameCode != Code.CommandRequest ? null
                    : new Frame(Code.CommandResponse, Encoding.UTF8.GetBytes(Parser.MapToXml("getReportResponse", new Dictionary<string, object> { { "Data", "EMV" } })), EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame);
                session.Connect();

                Assert.True(session.Hapi.GetEMVReport());
                terminal.WaitForRequest(Code.CommandRequest);
                session.WaitIdle();
                Assert.Empty(session.Listener.All<object>("Report"));
            }
        }

        [Fact]
        public void AReaderFailingOurChallengeIsReportedAndItsNextResultStillArrives()
        {
            using (TerminalStandIn terminal = new TerminalStandIn("PINPAD 6", "0011223344A6"))
            using (Session session = new Session(terminal.Device))
            {
                terminal.TransactionResultPending = true;
                terminal.Respond = request =>
                    request.FrameCode == Code.RecoverLostTransactionRequest ? RecoveredSale(1250, "MERCHANT COPY")
                    : request.FrameCode == Code.SharedSecretChallengeRequest ? new Frame(Code.SharedSecretChallengeResponse, new byte[] { 0, 1, 0xAA, 0, 1, 0xBB }, EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame)
                    : request.FrameCode == Code.FinancialInitialisationRequest ? RecoveredSale(0, null, Code.FinancialInitialisationResponse)
                    : null;
                session.Connect();
                session.Listener.WaitFor<Device>("Pending");

                Assert.True(session.Hapi.GetPendingTransaction());
                TransactionResult tampered = session.Listener.WaitFor<TransactionResult>("Ready");
                Assert.Equal(new TransactionResult(Util.TamperedCardReader()).StatusMessage, tampered.StatusMessage);
                terminal.WaitForRequest(Code.FinancialInitialisationRequest);
                session.Listener.WaitFor<TransactionResult>("End", null, 15000);
            }
        }

        [Fact]
        public void AnEndOfSessionLeavesNoTimerOrWriterBehindForTheNextSession()
        {
            using (TerminalStandIn terminal = new TerminalStandIn("PINPAD 7", "0011223344A7"))
            using (Session session = new Session(terminal.Device))
            {
                session.Connect();
                Assert.True(session.Hapi.Sale(new BigInteger(1250), Currency.GBP));
                terminal.WaitForRequest(Code.SaleRequest);
                DateTime financialTimeout = DateTime.UtcNow.AddSeconds(45);

                session.Listener.Clear();
                terminal.Write(new[] { Constants.DLE, Constants.END_OF_SESSION });
                session.Listener.WaitFor<ConnectionStatus>("Connection", s => s == ConnectionStatus.Connected);
                session.WaitIdle();

                Thread.Sleep(financialTimeout.AddSeconds(2) - DateTime.UtcNow);
                Assert.DoesNotContain(session.Listener.All<string>("Log"), l => l.Contains("Timeout detected"));

                // A new connection's first frame goes out on the new link.
                Assert.True(session.Hapi.Disconnect());
                session.Connect();
            }
        }

        /// <summary>F071 for an authorised sale, by default without receipts so the SDK releases it unchallenged.</summary>
        private static Frame RecoveredSale(int amount, string merchantReceipt = null, Code code = Code.RecoverLostTransactionResponse)
        {
            Dictionary<string, object> detail = new Dictionary<string, object> {
                { "StatusMessage", "AUTHORISED" },
                { "TransactionType", "SALE" },
                { "FinancialStatus", "AUTHORISED" },
                { "TotalAmount", amount.ToString() },
                { "Currency", Currencies.GetSendableCurrencyCode(Currency.GBP) },
                { "TransactionID", "T0001" },
                { "RecoveredTransaction", "true" }
            };
            return new Frame(code, EftCommandParser.MagicBuilder(new List<BuildingRule> {
                new BuildingRule(ParsingRule.FINANCIAL_STATUS, (int) FinancialStatus.AUTHORISED, true),
                new BuildingRule(ParsingRule.AUTHORISED_AMOUNT, amount, true),
                new BuildingRule(ParsingRule.TRANSACTION_ID_LENGTH, null, true),
                new BuildingRule(ParsingRule.TRANSACTION_ID, "T0001", true),
                new BuildingRule(ParsingRule.MERCHANT_RECEIPT_LENGTH, null, true),
                new BuildingRule(ParsingRule.MERCHANT_RECEIPT_DATA, merchantReceipt, true),
                new BuildingRule(ParsingRule.CUSTOMER_RECEIPT_LENGTH, null, true),
                new BuildingRule(ParsingRule.CUSTOMER_RECEIPT_DATA, null, true),
                new BuildingRule(ParsingRule.EFT_DETAIL_DATA_LENGTH, null, true),
                new BuildingRule(ParsingRule.EFT_DETAIL_DATA, Parser.MapToXml("FinancialTransactionResponse", detail), false)
            }), EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame);
        }
    }
}
