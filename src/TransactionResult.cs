/*
 * Turns a tag-keyed dictionary from a card reader response into an immutable transaction record in
 * which every property has a fallback, so most missing or malformed tags yield a default rather
 * than an error. The dictionary constructor reads each tag in turn with TryGetValue. It converts
 * amounts to BigInteger, enum names through EnumHelper, and the timestamp from a fixed-width
 * string. readBalance gathers three balance tags into one Balance or throws, and the constructor
 * turns that failure into a null Balance. DeviceStatus is built from the same dictionary.
 */
using System;
using System.Collections.Generic;
using com.calranix.util;
using System.Numerics;

namespace com.calranix.api
{
    public sealed class TransactionResult
    {
        string statusMessage = "";

        /// <summary>
        /// Leaves every property at its initializer default: empty strings, zero amounts,
        /// Currency.Unknown, UNDEFINED enums, a null Balance and the construction time as
        /// EftTimestamp.
        /// </summary>
        internal TransactionResult() {
            this.ChipTransactionReport = "";
            this.DueAmount = BigInteger.Zero;
            this.CardToken = "";
        }

        /// <summary>
        /// Keys come from XmlTags.Tag for each XmlTag, except for the two receipts, which use
        /// ParsingRules.Name. Util's canned failure dictionaries supply these same keys.
        /// </summary>
        internal TransactionResult(Dictionary<string, string> transaction)
        {
            string messageObj;
            transaction.TryGetValue(XmlTags.Tag(XmlTag.StatusMessage), out messageObj);
            // TryGetValue sets messageObj to null when the key is missing, which is why it is
            // checked for null; an empty value stays empty.
            this.StatusMessage = (messageObj != null) ? messageObj : "";

            string typeObj;
            transaction.TryGetValue(XmlTags.Tag(XmlTag.TransactionType), out typeObj);
            object transType;
            // Enum tags are matched by name through EnumHelper.TryParseName. A missing tag, or a
            // name it rejects, gives UNDEFINED, and FinancialStatus below follows the same rule.
            this.Type = EnumHelper.TryParseName(typeof(TransactionType), typeObj, true, out transType) ? (TransactionType)transType : TransactionType.UNDEFINED;

            string finstatusObj;
            transaction.TryGetValue(XmlTags.Tag(XmlTag.FinancialStatus), out finstatusObj);
            object finStatus;
            this.FinStatus = EnumHelper.TryParseName(typeof(FinancialStatus), finstatusObj, true, out finStatus) ? (FinancialStatus)finStatus : FinancialStatus.UNDEFINED;

            string reqObj;
            transaction.TryGetValue(XmlTags.Tag(XmlTag.RequestedAmount), out reqObj);
            int reqAmount;
            try
            {
                // Convert.ToInt32 returns 0 for a null string, so a missing tag gives 0 without an
                // exception. A non-numeric value such as "12.50", or one outside the int range,
                // throws and is caught, also giving 0. The amount is therefore limited to the int
                // range even though it is stored as a BigInteger.
                reqAmount = Convert.ToInt32(reqObj);
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Debug, "This Exception is handled.");
                reqAmount = 0;
            }
            this.RequestedAmount = new BigInteger(reqAmount);

            string gratObj;
            transaction.TryGetValue(XmlTags.Tag(XmlTag.GratuityAmount), out gratObj);
            int gratAmount;
            try
            {
                // Same int-range conversion as RequestedAmount: missing, non-numeric or
                // overflowing values become 0.
                gratAmount = Convert.ToInt32(gratObj);
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Debug, "This Exception is handled.");
                gratAmount = 0;
            }
            this.GratuityAmount = new BigInteger(gratAmount);

            string gratPercentageObj;
            transaction.TryGetValue(XmlTags.Tag(XmlTag.GratuityPercentage), out gratPercentageObj);
            // Set to 0 before parsing, so an empty tag or any failure below leaves zero.
            this.GratuityPercentage = 0;

			if (!string.IsNullOrEmpty (gratPercentageObj)) {
				try {
					int percentage = int.Parse (gratPercentageObj);
					// The tag's integer is divided by 100, so "1250" gives 12.5. A value
					// containing a decimal point fails int.Parse and leaves 0.
					this.GratuityPercentage = percentage / 100D;
				} catch (Exception e) {
					Logger.Log (LogLevel.Debug, "GratuityPercentage Exception.");
				}
			}

            string totObj;
            transaction.TryGetValue(XmlTags.Tag(XmlTag.TotalAmount), out totObj);
            int totAmount;
            try
            {
                // Same conversion as the other amounts, so TotalAmount is 0 for a missing,
                // non-numeric or out-of-range value.
                totAmount = Convert.ToInt32(totObj);
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Debug, "This Exception is handled.");
                totAmount = 0;
            }
            this.TotalAmount = new BigInteger(totAmount);

            string currencyObj;
            transaction.TryGetValue(XmlTags.Tag(XmlTag.Currency), out currencyObj);
            try
            {
                // The tag is a numeric code passed to Currencies.GetCurrency. Int32.Parse throws
                // on a missing (null) or non-numeric value, and that exception, or any exception
                // from GetCurrency, gives Currency.Unknown.
                this.Currency = Currencies.GetCurrency(Int32.Parse(currencyObj));
            }
            catch (Exception e)
            {
                this.Currency = Currency.Unknown;
            }

            string idObj;
            transaction.TryGetValue(XmlTags.Tag(XmlTag.TransactionID), out idObj);
            this.TransactionId = string.IsNullOrEmpty(idObj) ? "" : idObj;

            string eftIdObj;
			transaction.TryGetValue(XmlTags.Tag(XmlTag.EFTTransactionID), out eftIdObj);
			// When no EFT transaction id is present, the card tokenization GUID fills
			// EFtTransactionId instead; it becomes empty only if both are missing or empty.
			if(string.IsNullOrEmpty(eftIdObj)){
				transaction.TryGetValue(XmlTags.Tag(XmlTag.CardTokenizationGuid), out eftIdObj);
				this.EFtTransactionId = string.IsNullOrEmpty(eftIdObj) ? "" : eftIdObj;
			}else{
				this.EFtTransactionId = eftIdObj;
			}

            string orgEftIdObj;
            transaction.TryGetValue(XmlTags.Tag(XmlTag.OriginalEFTTransactionID), out orgEftIdObj);
            this.OriginalEftTransactionId = string.IsNullOrEmpty(orgEftIdObj) ? "" : orgEftIdObj;

            string timeObj;
            transaction.TryGetValue(XmlTags.Tag(XmlTag.EFTTimestamp), out timeObj);
            DateTime time;
            try
            {
                // Expects at least 14 digits laid out as yyyyMMddHHmmss, the layout Util's canned
                // results write. Characters past the fourteenth are ignored.
                int yyyy = Convert.ToInt16(timeObj.Substring(0, 4));
                int MM = Convert.ToInt16(timeObj.Substring(4, 2));
                int dd = Convert.ToInt16(timeObj.Substring(6, 2));
                int HH = Convert.ToInt16(timeObj.Substring(8, 2));
                int mm = Convert.ToInt16(timeObj.Substring(10, 2));
                int ss = Convert.ToInt16(timeObj.Substring(12, 2));

                time = new DateTime(yyyy, MM, dd, HH, mm, ss);
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Debug, "This Exception is handled.");
                // All of these end up here: a null tag (Substring throws), a string shorter than
                // 14 characters, non-digits, or an impossible date. In each case the timestamp
                // becomes the local time of construction.
                time = DateTime.Now;
            }
            this.EftTimestamp = time;

            string authObj;
            transaction.TryGetValue(XmlTags.Tag(XmlTag.AuthorisationCode), out authObj);
            this.AuthorisationCode = string.IsNullOrEmpty(authObj) ? "" : authObj;

            string cvmObj;
            transaction.TryGetValue(XmlTags.Tag(XmlTag.CVM), out cvmObj);
            object verificationMethod;
            // VerificationMethod and CardEntryType use the same TryParseName fallback to
            // UNDEFINED.
            this.VerificationMethod = EnumHelper.TryParseName(typeof(VerificationMethod), cvmObj, true, out verificationMethod) ? (VerificationMethod)verificationMethod : VerificationMethod.UNDEFINED;

            string cardEntryObj;
            transaction.TryGetValue(XmlTags.Tag(XmlTag.CardEntryType), out cardEntryObj);
            object cardEntryType;
            this.CardEntryType = EnumHelper.TryParseName(typeof(CardEntryType), cardEntryObj, true, out cardEntryType) ? (CardEntryType)cardEntryType : CardEntryType.UNDEFINED;            

            string cardSchemeObj;
            transaction.TryGetValue(XmlTags.Tag(XmlTag.CardSchemeName), out cardSchemeObj);
            this.CardSchemeName = string.IsNullOrEmpty(cardSchemeObj) ? "" : cardSchemeObj;

            string errorObj;
            transaction.TryGetValue(XmlTags.Tag(XmlTag.ErrorMessage), out errorObj);
            this.ErrorMessage = string.IsNullOrEmpty(errorObj) ? "" : errorObj;

            string customerRefObj;
            transaction.TryGetValue(XmlTags.Tag(XmlTag.CustomerReference), out customerRefObj);
            this.CustomerReference = string.IsNullOrEmpty(customerRefObj) ? "" : customerRefObj;

            string budgetObj;
            transaction.TryGetValue(XmlTags.Tag(XmlTag.BudgetNumber), out budgetObj);
            this.BudgetNumber = string.IsNullOrEmpty(budgetObj) ? "" : budgetObj;

            try
            {
                string tag;
                // The short-circuit gives false for a missing tag. A present value other than a
                // boolean literal makes bool.Parse throw, and that is caught below as false.
                this.RecoveredTransaction = transaction.TryGetValue(XmlTags.Tag(XmlTag.RecoveredTransaction), out tag) && bool.Parse(tag);
            }
            catch (Exception e)
            {
                this.RecoveredTransaction = false;
            }

             string cardTypeIdObj;
            transaction.TryGetValue(XmlTags.Tag(XmlTag.CardTypeId), out cardTypeIdObj);
            this.CardTypeId = string.IsNullOrEmpty(cardTypeIdObj) ? "" : cardTypeIdObj;

            string mercObj;
            transaction.TryGetValue(ParsingRules.Name(ParsingRule.MERCHANT_RECEIPT_DATA), out mercObj);
            this.MerchantReceipt = string.IsNullOrEmpty(mercObj) ? "" : mercObj;

            string custObj;
            transaction.TryGetValue(ParsingRules.Name(ParsingRule.CUSTOMER_RECEIPT_DATA), out custObj);
            this.CustomerReceipt = string.IsNullOrEmpty(custObj) ? "" : custObj;

            // DeviceStatus reads its own fields from the same dictionary.
            this.DeviceStatus = new DeviceStatus(transaction);

            try
            {
                // readBalance's own checks throw only FormatException or ArgumentException, and
                // both are caught here. A Balance is therefore set only when amount, currency and
                // sign are all present and valid; otherwise Balance is null.
                this.Balance = readBalance(transaction);
            }
            catch (FormatException e)
            {
                Logger.Log(LogLevel.Debug, "Error reading balance,exception: " + e.ToString());
                this.Balance = null;
            }
            catch (ArgumentException e)
            {
                Logger.Log(LogLevel.Debug, "Error reading balance,exception: " + e.ToString());
                this.Balance = null;
            }

            // cardTypeIdObj is reused as a scratch variable from here on. For these last fields, a
            // missing key leaves the property at its default: "" for strings, zero for DueAmount.
            if (transaction.TryGetValue(XmlTags.Tag(XmlTag.ChipTransactionReport), out cardTypeIdObj))
            {
				if (!string.IsNullOrEmpty(cardTypeIdObj))
				{
					this.ChipTransactionReport = cardTypeIdObj;
				}
				else {
					this.ChipTransactionReport = "";
				}
                
            }

            if (transaction.TryGetValue(XmlTags.Tag(XmlTag.DueAmount), out cardTypeIdObj))
            {
                if (string.IsNullOrEmpty(cardTypeIdObj))
                {
                    this.DueAmount = BigInteger.Zero;
                }
                else
                {
                    try
                    {
                        // Unlike the int-based amounts, DueAmount uses BigInteger.Parse, so it
                        // accepts values beyond the int range. An unparsable value such as "1,000"
                        // is logged and falls back to zero.
                        this.DueAmount = BigInteger.Parse(cardTypeIdObj);
                    }
                    catch (System.FormatException e)
                    {
                        Logger.Log(LogLevel.Debug, String.Format("DueAmount contains illegal value, set to Zero. Value: {0}, Exception: {1}", cardTypeIdObj, e.ToString()));
                        this.DueAmount = BigInteger.Zero;
                    }
                    catch (System.ArgumentException e)
                    {
                        Logger.Log(LogLevel.Debug, String.Format("DueAmount contains illegal value, set to Zero. Value: {0}, Exception: {1}", cardTypeIdObj, e.ToString()));
                        this.DueAmount = BigInteger.Zero;
                    }
                }
            }

            if (transaction.TryGetValue(XmlTags.Tag(XmlTag.CardToken), out cardTypeIdObj))
            {
                this.CardToken = string.IsNullOrEmpty(cardTypeIdObj) ? "" : cardTypeIdObj;
            }

            if (transaction.TryGetValue(XmlTags.Tag(XmlTag.ExpiryDateMMYY), out cardTypeIdObj))
            {
                this.ExpiryDateMMYY = string.IsNullOrEmpty(cardTypeIdObj) ? "" : cardTypeIdObj;
            }

            if (transaction.TryGetValue(XmlTags.Tag(XmlTag.MaskedCardNumber), out cardTypeIdObj))
            {
                this.MaskedCardNumber = string.IsNullOrEmpty(cardTypeIdObj) ? "" : cardTypeIdObj;
            }

            // String concatenation turns a null Balance into an empty string, so this line still
            // logs when no balance was read.
            Logger.Log(LogLevel.Info, "TransactionResult: " + this.Balance + "," + this.ChipTransactionReport + "," + this.DueAmount);

        }

        /// <summary>
        /// Builds a Balance from three tags in order. The amount throws FormatException if missing,
        /// empty or unparsable. The currency throws ArgumentException if missing, or if
        /// Currencies.GetCurrency throws, with that exception's text folded into the message. The
        /// sign throws ArgumentException if missing or empty.
        /// </summary>
        static Balance readBalance(Dictionary<string, string> transaction){
            string stringvalue;
            BigInteger amount;
            if(!transaction.TryGetValue(XmlTags.Tag(XmlTag.BalanceAmount), out stringvalue) || string.IsNullOrEmpty(stringvalue) || !BigInteger.TryParse(stringvalue, out amount)){
                throw new FormatException("Balance, invalid amount");
            }
            Currency currency;
            if (transaction.TryGetValue(XmlTags.Tag(XmlTag.BalanceCurrency), out stringvalue))
            {
                try
                {
                    currency = Currencies.GetCurrency(stringvalue);
                }
                catch (Exception e)
                {
                    throw new ArgumentException("Balance, invalid value for currency: " + stringvalue + ", exception: " + e.ToString());
                }
            }
            else
            {
                throw new ArgumentException("Currency field required for balance but missing.");
            }

            if (!transaction.TryGetValue(XmlTags.Tag(XmlTag.BalanceSign), out stringvalue) || string.IsNullOrEmpty(stringvalue))
            {
                throw new ArgumentException("Sign field required for balance but missing.");
            }
            // Only the first character of the sign tag is kept, so a value like "CR" gives 'C'.
            char sign = stringvalue[0];
            return new Balance(amount, currency, sign);
        }

        public string StatusMessage
        {
            get { return statusMessage; }
            private set { statusMessage = value; }
        }

        /// <summary>
        /// The dictionary constructor assigns every one of these backing fields, so their
        /// initializers only show through the parameterless constructor.
        /// </summary>
        string transactionId = "";

        string eftTransactionId = "";

        string originalEftTransactionId = "";
        DateTime time = DateTime.Now;
        string authorisationCode = "";
        BigInteger requestedAmount = BigInteger.Zero;
        BigInteger gratuityAmount = BigInteger.Zero;
        double gratuityPercentage = 0;
        BigInteger totalAmount = BigInteger.Zero;
        Currency currency = Currency.Unknown;
        string cardSchemeName = "";
        string errorMessage = "";
        string customerRef = "";
        string budgetNumber = "";
        bool recoveredTransaction = false;
        string cardTypeId = "";
        string merchantReceipt = "";
        string customerReceipt = "";
        DeviceStatus deviceStatus = new DeviceStatus();
        TransactionType transactionType = TransactionType.UNDEFINED;
        VerificationMethod verificationMethod = VerificationMethod.UNDEFINED;
        CardEntryType cardEntryType = CardEntryType.UNDEFINED;
        FinancialStatus financialStatus = FinancialStatus.UNDEFINED;
        
        public TransactionType Type
        {
            get { return transactionType; }
            private set { transactionType = value; }
        }

        public FinancialStatus FinStatus
        {
            get { return financialStatus; }
            private set { financialStatus = value; }
        }

        public BigInteger RequestedAmount
        {
            get { return requestedAmount; }
            private set { requestedAmount = value; }
        }

        public BigInteger GratuityAmount
        {
            get { return gratuityAmount; }
            private set { gratuityAmount = value; }
        }

		public double GratuityPercentage
        {
			get { return gratuityPercentage;}
			private set{ gratuityPercentage = value;}
		}

        public BigInteger TotalAmount
        {
            get { return totalAmount; }
            private set { totalAmount = value; }
        }

        public Currency Currency
        {
            get { return currency; }
            private set { currency = value; }
        }

        public string TransactionId
        {
            get { return transactionId; }
            private set { transactionId = value; }
        }

        public string EFtTransactionId
        {
            get { return eftTransactionId; }
            private set { eftTransactionId = value; }
        }

        public string OriginalEftTransactionId
        {
            get { return originalEftTransactionId; }
            private set { originalEftTransactionId = value; }
        }

        public DateTime EftTimestamp
        {
            get { return time; }
            private set { time = value; }
        }

        public string AuthorisationCode
        {
            get { return authorisationCode; }
            private set { authorisationCode = value; }
        }

        public VerificationMethod VerificationMethod
        {
            get { return verificationMethod; }
            private set { verificationMethod = value; }
        }

        public CardEntryType CardEntryType
        {
            get { return cardEntryType; }
            private set { cardEntryType = value; }
        }

        public string CardSchemeName
        {
            get { return cardSchemeName; }
            private set { cardSchemeName = value; }
        }

        public string ErrorMessage
        {
            get { return errorMessage; }
            private set { errorMessage = value; }
        }

        public string CustomerReference
        {
            get { return customerRef; }
            private set { customerRef = value; }
        }

        public string BudgetNumber
        {
            get { return budgetNumber; }
            private set { budgetNumber = value; }
        }

        public bool RecoveredTransaction
        {
            get { return recoveredTransaction; }
            private set { recoveredTransaction = value; }
        }


        public string CardTypeId
        {
            get { return cardTypeId; }
            private set { cardTypeId = value; }
        }

        public string MerchantReceipt
        {
            get { return merchantReceipt; }
            private set { merchantReceipt = value; }
        }

        public string CustomerReceipt
        {
            get { return customerReceipt; }
            private set { customerReceipt = value; }
        }

        public DeviceStatus DeviceStatus
        {
            get { return deviceStatus; }
            private set { deviceStatus = value; }
        }

        public string CardToken { get; private set; } = "";

        public string ExpiryDateMMYY { get; private set; } = "";

        public string MaskedCardNumber { get; private set; } = "";

        /// <summary>
        /// Also null after the parameterless constructor, since it has no initializer.
        /// </summary>
        public Balance Balance { get; private set; }

        public String ChipTransactionReport { get; private set; } = "";

        /// <summary>
        /// BigInteger's default value is zero, so this property needs no initializer.
        /// </summary>
        public BigInteger DueAmount { get; private set; }
    }
}
