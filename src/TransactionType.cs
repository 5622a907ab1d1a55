using System;

namespace com.calranix.api
{
    /// <summary>
    /// Type of transaction response received after a transaction
    /// </summary>
    public enum TransactionType
    {
        /// <summary>
        /// Transaction type not defined
        /// </summary>
        UNDEFINED = 0,
        /// <summary>
        /// Sale Transaction
        /// </summary>
        SALE,           //                          = 1,
        /// <summary>
        /// Void Sale Transaction
        /// </summary>
        VOID_SALE,      //                          = 2,
        /// <summary>
        /// Refund Transaction
        /// </summary>
        REFUND,         //                          = 3,
        /// <summary>
        /// VOid Refund Transaction
        /// </summary>
        VOID_REFUND,    //                          = 4,
        /// <summary>
        /// Cancel Sale Transaction
        /// </summary>
        CANCEL_SALE,    //                          = 5,
        /// <summary>
        /// Cancel Refund Transaction
        /// </summary>
        CANCEL_REFUND,   //                         = 6,
        /// <summary>
        /// Card Tokenization Transaction
        /// </summary>
        TOKENIZE_CARD // = 7
    }
}
