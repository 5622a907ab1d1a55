/*
 * Lists the fields the code parses or builds, each tagged by ParsingRuleAttr with a name string, a
 * size number, a ParsingFormat and a flag. Rules with a nonzero size and a false flag, such as
 * SERIAL_NUMBER, stand alone. Most rules of size 0 come in pairs: a rule flagged true, named with
 * LENGTH and sized 1, 2 or 4, sits directly before a rule of size 0.
 */
namespace com.calranix.api
{
    internal enum ParsingRule
    {
        /// <summary>
        /// Here the name string matches the member name. That link is only by convention, since
        /// renaming a member never changes its attribute string.
        /// </summary>
        [ParsingRuleAttr("COMM_BUFFER_SIZE", 2, ParsingFormat.BINARY, false)]
        COMM_BUFFER_SIZE,
        [ParsingRuleAttr("SERIAL_NUMBER", 12, ParsingFormat.BCD, false)]
        SERIAL_NUMBER,
        [ParsingRuleAttr("PUBLIC_KEY_VER", 4, ParsingFormat.BCD, false)]
        PUBLIC_KEY_VER,
        [ParsingRuleAttr("EMV_PARAM_VER", 4, ParsingFormat.BCD, false)]
        EMV_PARAM_VER,
        [ParsingRuleAttr("GENERAL_PARAM_VER", 4, ParsingFormat.BCD, false)]
        GENERAL_PARAM_VER,
        [ParsingRuleAttr("MANUFACTURER_CODE", 2, ParsingFormat.BCD, false)]
        MANUFACTURER_CODE,
        [ParsingRuleAttr("MODEL_CODE", 2, ParsingFormat.BCD, false)]
        MODEL_CODE,
        [ParsingRuleAttr("APPLICATION_NAME", 8, ParsingFormat.ALPHA, false)]
        APPLICATION_NAME,
        [ParsingRuleAttr("APPLICATION_VERSION", 4, ParsingFormat.BCD, false)]
        APPLICATION_VERSION,
        /// <summary>
        /// This is the first pair: EFT_DETAIL_DATA_LENGTH is flagged true with size 4, and
        /// EFT_DETAIL_DATA after it has size 0.
        /// </summary>
        [ParsingRuleAttr("EFT_DETAIL_DATA_LENGTH", 4, ParsingFormat.BINARY, true)]
        EFT_DETAIL_DATA_LENGTH,
        [ParsingRuleAttr("EFT_DETAIL_DATA", 0, ParsingFormat.ALPHA, false)]
        EFT_DETAIL_DATA,
        /// <summary>
        /// From here several strings differ from their members: CURRENCY_CODE uses "Currency",
        /// TRANS_AMOUNT "Amount" and CARD_PRESENT "CardholderPresent". Matching by string needs
        /// these exact spellings, not the member names.
        /// </summary>
        [ParsingRuleAttr("Currency", 4, ParsingFormat.BCD, false)]
        CURRENCY_CODE,
        [ParsingRuleAttr("Amount", 4, ParsingFormat.BINARY, false)]
        TRANS_AMOUNT,
        [ParsingRuleAttr("CardholderPresent", 1, ParsingFormat.BINARY, false)]
        CARD_PRESENT,
        /// <summary>
        /// Length rules differ in size: ORIG_TRANS_ID_LENGTH takes 1, the two receipt lengths take
        /// 2 and XML_DATA_LENGTH takes 4, so the pairs do not share one size.
        /// </summary>
        [ParsingRuleAttr("ORIG_TRANS_ID_LENGTH", 1, ParsingFormat.BINARY, true)]
        ORIG_TRANS_ID_LENGTH,
        [ParsingRuleAttr("OriginalTransactionID", 0, ParsingFormat.ALPHA, false)]
        ORIG_TRANS_ID,
        [ParsingRuleAttr("XML_DATA_LENGTH", 4, ParsingFormat.BINARY, true)]
        XML_DATA_LENGTH,
        [ParsingRuleAttr("XML_DATA", 0, ParsingFormat.ALPHA, false)]
        XML_DATA,
        [ParsingRuleAttr("FinancialStatus", 1, ParsingFormat.BINARY, false)]
        FINANCIAL_STATUS,
        [ParsingRuleAttr("AuthorisedAmount", 4, ParsingFormat.BINARY, false)]
        AUTHORISED_AMOUNT,
        [ParsingRuleAttr("TRANSACTION_ID_LENGTH", 1, ParsingFormat.BINARY, true)]
        TRANSACTION_ID_LENGTH,
        [ParsingRuleAttr("TransactionID", 0, ParsingFormat.ALPHA, false)]
        TRANSACTION_ID,
        [ParsingRuleAttr("MERCHANT_RECEIPT_LENGTH", 2, ParsingFormat.BINARY, true)]
        MERCHANT_RECEIPT_LENGTH,
        [ParsingRuleAttr("MerchantReceipt", 0, ParsingFormat.ALPHA, false)]
        MERCHANT_RECEIPT_DATA,
        [ParsingRuleAttr("CUSTOMER_RECEIPT_LENGTH", 2, ParsingFormat.BINARY, true)]
        CUSTOMER_RECEIPT_LENGTH,
        [ParsingRuleAttr("CustomerReceipt", 0, ParsingFormat.ALPHA, false)]
        CUSTOMER_RECEIPT_DATA,
        [ParsingRuleAttr("REMOTE_ADD_LENGTH", 1, ParsingFormat.BINARY, true)]
        REMOTE_ADD_LENGTH,
        [ParsingRuleAttr("REMOTE_ADD", 0, ParsingFormat.ALPHA, false)]
        REMOTE_ADD,
        [ParsingRuleAttr("REMOTE_PORT", 2, ParsingFormat.BINARY, false)]
        REMOTE_PORT,
        [ParsingRuleAttr("TIMEOUT", 2, ParsingFormat.BINARY, false)]
        TIMEOUT,
        /// <summary>
        /// DATA_LENGTH_2 and DATA_LENGTH_4 share the string "DATA_LENGTH", differing only in size 2
        /// versus 4, and both come before DATA. A lookup by that string cannot tell them apart;
        /// only the member can.
        /// </summary>
        [ParsingRuleAttr("DATA_LENGTH", 2, ParsingFormat.BINARY, true)]
        DATA_LENGTH_2,
        [ParsingRuleAttr("DATA_LENGTH", 4, ParsingFormat.BINARY, true)]
        DATA_LENGTH_4,
        [ParsingRuleAttr("DATA", 0, ParsingFormat.BINARY, false)]
        DATA,
        [ParsingRuleAttr("RANDOM_NUMBER_LENGTH", 2, ParsingFormat.BINARY, true)]
        RANDOM_NUMBER_LENGTH,
        [ParsingRuleAttr("RANDOM_NUMBER_DATA", 0, ParsingFormat.BINARY, false)]
        RANDOM_NUMBER_DATA,
        [ParsingRuleAttr("Mx_INFO_LENGTH", 2, ParsingFormat.BINARY, true)]
        Mx_INFO_LENGTH,
        [ParsingRuleAttr("Mx_INFO_DATA", 0, ParsingFormat.BINARY, false)]
        Mx_INFO_DATA,
        [ParsingRuleAttr("Zx_INFO_LENGTH", 2, ParsingFormat.BINARY, true)]
        Zx_INFO_LENGTH,
        [ParsingRuleAttr("Zx_INFO_DATA", 0, ParsingFormat.BINARY, false)]
        Zx_INFO_DATA,
        [ParsingRuleAttr("LOG_LEVEL", 1, ParsingFormat.BINARY, false)]
        LOG_LEVEL,
        [ParsingRuleAttr("LOGGING_INFO_LENGTH", 4, ParsingFormat.BINARY, true)]
        LOGGING_INFO_LENGTH,
        [ParsingRuleAttr("LOGGING_INFO", 0, ParsingFormat.ALPHA, false)]
        LOGGING_INFO,
        /// <summary>
        /// COMMAND_PARAMETERS and COMMAND_RESPONSE have size 0 but no flagged LENGTH rule before
        /// them, unlike the pairs above.
        /// </summary>
        [ParsingRuleAttr("COMMAND_PARAMETERS", 0, ParsingFormat.ALPHA, false)]
        COMMAND_PARAMETERS,
        [ParsingRuleAttr("COMMAND_RESPONSE", 0, ParsingFormat.ALPHA, false)]
        COMMAND_RESPONSE,
        /// <summary>
        /// DO_NOT_FORMAT closes the list with an empty string, size 0, ALPHA and a false flag.
        /// </summary>
        [ParsingRuleAttr("", 0, ParsingFormat.ALPHA, false)]
        DO_NOT_FORMAT
    }
}
