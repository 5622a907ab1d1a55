/*
 * Holds a currency amount whose sign records credit or debit: a 'D' sign makes the amount
 * negative, a 'C' sign makes it non-negative, and any other sign throws.
 */
using System;
using System.Numerics;

namespace com.calranix.api {
	public sealed class Balance {
		private BigInteger amount;
		private Currency currency;

        public Balance() {
            amount = new BigInteger(0);
            currency = Currency.Unknown;
        }
        /// <summary>
        /// The sign is applied after the amount is stored, so a debit of 500 becomes -500 whatever
        /// sign the amount arrived with.
        /// </summary>
        public Balance(BigInteger amount, Currency currency, Char sign) {
			this.amount = amount;
			this.currency = currency;
			setSign(sign);
		}

		public BigInteger getAmount() {
			return this.amount;
		}

		public void setAmount(BigInteger amount) {
			this.amount = amount;
		}

		public Currency getCurrency() {
			return this.currency;
		}

		public void setCurrency(Currency currency) {
			this.currency = currency;
		}

        /// <summary>
        /// Zero stays zero under either letter because its Sign is 0.
        /// </summary>
        public void setSign(char sign) {
            if (sign == 'D') {
                if (this.amount.Sign == 1) {
                    this.amount = BigInteger.Negate(this.amount);
                }
            } else if (sign == 'C') {
				if (this.amount.Sign == -1) {
					this.amount = BigInteger.Negate(this.amount);
				}
			} else {
                throw new ArgumentException("Balance sign must be either 'C' or 'D'");
			}
		}

		/// <summary>
		/// Zero counts as positive, since only a Sign of -1 is negative.
		/// </summary>
		public bool isPositive() {
			return !isNegative();
		}

		public bool isNegative() {
			return amount.Sign == -1;
		}

		public override string ToString() {
			return currency + " " + amount;
		}
	}
}
