using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using com.calranix.api;
using Xunit;

namespace Hapi.Tests
{
    /// <summary>
    /// Transactions through Hapi on the SDK's built-in simulator, which picks the outcome from the
    /// amount (FrameHandler.DecipherRequest).
    /// </summary>
    public class SimulatorSaleTests
    {
        [Fact]
        public void SaleIsAuthorisedOrDeclinedByTheAmountWithPin()
        {
            using (Session session = Session.Simulator())
            {
                Assert.True(session.Hapi.Sale(new BigInteger(1250), Currency.GBP));
                TransactionResult result = session.Listener.WaitFor<TransactionResult>("End");
                Assert.Equal(TransactionType.SALE, result.Type);
                Assert.Equal(FinancialStatus.AUTHORISED, result.FinStatus);
                Assert.Equal(new BigInteger(1250), result.TotalAmount);
                Assert.Equal(Currency.GBP, result.Currency);
                Assert.Equal(VerificationMethod.PIN, result.VerificationMethod);
                Assert.Contains(session.Listener.All<StatusInfo>("TransactionStatus"), s => s.Status == Status.PinInput);

                session.Listener.Clear();
                session.WaitIdle();
                Assert.True(session.Hapi.Sale(new BigInteger(1150), Currency.EUR));
                result = session.Listener.WaitFor<TransactionResult>("End");
                Assert.Equal(FinancialStatus.DECLINED, result.FinStatus);
                Assert.Equal(Currency.EUR, result.Currency);
            }
        }

        [Fact]
        public void SaleAndTokenizeSendsTheTokenizeFlag()
        {
            using (Session session = Session.Simulator())
            {
                try
                {
                    Assert.True(session.Hapi.SetLogLevel(LogLevel.Full));
                    session.WaitIdle();
                    Assert.True(session.Hapi.SaleAndTokenizeCard(new BigInteger(1250), Currency.GBP));
                    Assert.Equal(TransactionType.SALE, session.Listener.WaitFor<TransactionResult>("End").Type);
                    Assert.Contains(SimulatorReads(session), data => data.Contains("F000") && data.Contains("<tokenizeCard>1</tokenizeCard>"));
                    // The SDK's answer to the simulator's challenge carries a success status.
                    Assert.Contains(SimulatorReads(session), data => data.Contains("R0210001"));
                }
                finally
                {
                    session.Hapi.SetLogLevel(LogLevel.Info, null);
                }
            }
        }

        [Fact]
        public void RefundEndsWithARefund()
        {
            using (Session session = Session.Simulator())
            {
                Assert.True(session.Hapi.Refund(new BigInteger(1250), Currency.USD));
                TransactionResult result = session.Listener.WaitFor<TransactionResult>("End");
                Assert.Equal(TransactionType.REFUND, result.Type);
                Assert.Equal(Currency.USD, result.Currency);
            }
        }

        [Fact]
        public void ReversalsCarryTheOriginalIdAndNeedOne()
        {
            using (Session session = Session.Simulator())
            {
                Assert.False(session.Hapi.SaleReversal(new BigInteger(1250), Currency.GBP, null));
                Assert.True(session.Hapi.SaleReversal(new BigInteger(1250), Currency.GBP, "SALE-1"));
                TransactionResult result = session.Listener.WaitFor<TransactionResult>("End");
                Assert.Equal(TransactionType.VOID_SALE, result.Type);
                Assert.Equal("SALE-1", result.OriginalEftTransactionId);

                session.Listener.Clear();
                session.WaitIdle();
                Assert.True(session.Hapi.RefundReversal(new BigInteger(1250), Currency.GBP, "REFUND-1"));
                result = session.Listener.WaitFor<TransactionResult>("End");
                Assert.Equal(TransactionType.VOID_REFUND, result.Type);
                Assert.Equal("REFUND-1", result.OriginalEftTransactionId);
            }
        }

        [Fact]
        public void SignatureAcceptedGivesTheSaleAndRejectedADeclinedVoid()
        {
            using (Session session = Session.Simulator())
            {
                Assert.False(session.Hapi.SignatureResult(true));
                bool accept = true;
                session.Listener.OnSignature = request => session.Hapi.SignatureResult(accept);

                Assert.True(session.Hapi.Sale(new BigInteger(250), Currency.EUR));
                TransactionResult result = session.Listener.WaitFor<TransactionResult>("End");
                Assert.Contains("250", session.Listener.WaitFor<SignatureRequest>("Signature").MerchantReceipt);
                Assert.Equal(TransactionType.SALE, result.Type);
                Assert.Equal(FinancialStatus.AUTHORISED, result.FinStatus);
                Assert.Equal(VerificationMethod.SIGNATURE, result.VerificationMethod);

                session.Listener.Clear();
                session.WaitIdle();
                accept = false;
                Assert.True(session.Hapi.Sale(new BigInteger(250), Currency.EUR));
                result = session.Listener.WaitFor<TransactionResult>("End");
                Assert.Equal(TransactionType.VOID_SALE, result.Type);
                Assert.Equal(FinancialStatus.DECLINED, result.FinStatus);
            }
        }

        [Fact]
        public void WrongSharedSecretEndsWithTheInvalidSecretResult()
        {
            using (Session session = Session.Simulator("0102030405060708091011121314151617181920212223242526272829303133"))
            {
                Assert.Equal("0102030405060708091011121314151617181920212223242526272829303133", HapiManager.GetDefaultSharedSecret());
                Assert.True(session.Hapi.Sale(new BigInteger(1250), Currency.GBP));
                TransactionResult result = session.Listener.WaitFor<TransactionResult>("End");
                Assert.Equal(new TransactionResult(Util.InvalidSSResult()).StatusMessage, result.StatusMessage);
                Assert.NotEqual(FinancialStatus.AUTHORISED, result.FinStatus);
            }
        }

        [Fact]
        public void RecoveredResultArrivesAfterTheSdkChallengesTheTerminal()
        {
            using (Session session = Session.Simulator())
            {
                Assert.True(session.Hapi.Sale(new BigInteger(2250), Currency.GBP));
                TransactionResult result = session.Listener.WaitFor<TransactionResult>("Ready");
                Assert.True(result.RecoveredTransaction);
                Assert.Equal(FinancialStatus.AUTHORISED, result.FinStatus);
                Assert.Empty(session.Listener.All<TransactionResult>("End"));
            }
        }

        [Fact]
        public void UpdateEndsWithTheFinancialInitialisationResult()
        {
            using (Session session = Session.Simulator())
            {
                Assert.True(session.Hapi.Update());
                TransactionResult result = session.Listener.WaitFor<TransactionResult>("End");
                Assert.Equal(TransactionType.UNDEFINED, result.Type);
                Assert.Contains(session.Listener.All<StatusInfo>("TransactionStatus"), s => s.Status == Status.WaitingHostConnect);
            }
        }

        /// <summary>The frames the simulator read, as text, from the SDK's full-level log.</summary>
        internal static List<string> SimulatorReads(Session session)
        {
            const string prefix = "Simulator read: ";
            return session.Listener.All<string>("Log").Where(l => l.Contains(prefix))
                .Select(l => System.Text.Encoding.Latin1.GetString(Convert.FromHexString(l.Substring(l.IndexOf(prefix) + prefix.Length))))
                .ToList();
        }
    }
}
