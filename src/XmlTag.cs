/*
 * Lists the report fields that a transaction message can carry, and tags each enum member through
 * XmlTagAttr with a string naming that field. The members have no explicit values, so they are
 * numbered from zero in declaration order, and inserting or reordering members changes their
 * underlying integers. With no access modifier, the enum is internal to its assembly.
 */
namespace com.calranix.api
{
    /// <summary>
    /// Available XmlTags describing Report Messages of major aspects of a transaction
    /// </summary>
    enum XmlTag
    {
        /// <summary>
        /// This member has the same name as the TransactionType enum in this namespace, so outside
        /// code must write it as XmlTag.TransactionType.
        /// </summary>
        [XmlTagAttr("TransactionType")]
        TransactionType,
        [XmlTagAttr("FinancialStatus")]
        FinancialStatus,
        [XmlTagAttr("RequestedAmount")]
        RequestedAmount,
        [XmlTagAttr("GratuityAmount")]
        GratuityAmount,
        [XmlTagAttr("GratuityPercentage")]
        GratuityPercentage,
        [XmlTagAttr("TotalAmount")]
        TotalAmount,
        [XmlTagAttr("Currency")]
        Currency,
        [XmlTagAttr("TransactionID")]
        TransactionID,
        [XmlTagAttr("EFTTransactionID")]
        EFTTransactionID,
        [XmlTagAttr("OriginalEFTTransactionID")]
        OriginalEFTTransactionID,
        [XmlTagAttr("EFTTimestamp")]
        EFTTimestamp,
        [XmlTagAttr("AuthorisationCode")]
        AuthorisationCode,
        [XmlTagAttr("CVM")]
        CVM,
        [XmlTagAttr("CardEntryType")]
        CardEntryType,
        [XmlTagAttr("CardSchemeName")]
        CardSchemeName,
        [XmlTagAttr("StatusCode")]
        StatusCode,
        [XmlTagAttr("StatusMessage")]
        StatusMessage,
        [XmlTagAttr("SerialNumber")]
        SerialNumber,
        [XmlTagAttr("BatteryStatus")]
        BatteryStatus,
        [XmlTagAttr("BatterymV")]
        BatterymV,
        [XmlTagAttr("BatteryCharging")]
        BatteryCharging,
        [XmlTagAttr("ExternalPower")]
        ExternalPower,
        [XmlTagAttr("ApplicationName")]
        ApplicationName,
        [XmlTagAttr("ApplicationVersion")]
        ApplicationVersion,
        [XmlTagAttr("ErrorMessage")]
        ErrorMessage,
        [XmlTagAttr("CustomerReference")]
        CustomerReference,
        [XmlTagAttr("BudgetNumber")]
        BudgetNumber,
        /// <summary>
        /// Unlike every other member here, the attribute string starts in lower case, so it differs
        /// from the member name Timeout.
        /// </summary>
        [XmlTagAttr("timeout")]
        Timeout,
        [XmlTagAttr("CancelAllowed")]
        CancelAllowed,
        [XmlTagAttr("RecoveredTransaction")]
        RecoveredTransaction,
        [XmlTagAttr("CardTypeId")]
        CardTypeId,
        [XmlTagAttr("ChipTransactionReport")]
        ChipTransactionReport,
        [XmlTagAttr("DueAmount")]
        DueAmount,
        [XmlTagAttr("BalanceAmount")]
        BalanceAmount,
        [XmlTagAttr("BalanceCurrency")]
        BalanceCurrency,
        [XmlTagAttr("BalanceSign")]
        BalanceSign,
        /// <summary>
        /// CardToken through MaskedCardNumber close the list, so appending new members after
        /// MaskedCardNumber leaves every existing integer value unchanged.
        /// </summary>
        [XmlTagAttr("CardToken")]
        CardToken,
        [XmlTagAttr("CardTokenizationGuid")]
        CardTokenizationGuid,
        [XmlTagAttr("ExpiryDateMMYY")]
        ExpiryDateMMYY,
        [XmlTagAttr("MaskedCardNumber")]
        MaskedCardNumber
    }
}
