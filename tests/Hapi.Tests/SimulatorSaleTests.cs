using System.Numerics;
using com.calranix.api;
using Xunit;

namespace Hapi.Tests
{
    public class SimulatorSaleTests
    {
        [Fact]
        public void SaleOfAnAmountWithHundredsDigitTwoIsAuthorisedWithPin()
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
                Assert.NotEmpty(session.Listener.All<StatusInfo>("TransactionStatus"));
            }
        }
    }
}
