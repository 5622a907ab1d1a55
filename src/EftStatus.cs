/*
 * Byte-sized device status codes that mix final results with in-progress states; explicit values
 * split the list into numbered runs.
 */
namespace com.calranix.api
{
    internal enum EftStatus : byte
    {
        /// <summary>
        /// Numbering starts at 1, leaving 0 for Unknown; implicit values run up to
        /// EFT_USER_CANCELLED at 18.
        /// </summary>
        EFT_SUCCESS = 1,
        EFT_INVALID_DATA,
        EFT_PROCESSING_ERROR,
        EFT_COMMAND_NOT_ALLOWED,
        EFT_NOT_INITIALISED,
        EFT_CONNECT_TIMEOUT,
        EFT_CONNECT_ERROR,
        EFT_SENDING_ERROR,
        EFT_RECEIVING_ERROR,
        EFT_NO_DATA_AVAILABLE,
        EFT_TRANS_NOT_ALLOWED,
        EFT_UNSUPPORTED_CURRENCY,
        EFT_NO_HOST_AVAILABLE,
        EFT_CARD_READER_ERROR,
        EFT_CARD_READING_FAILED,
        EFT_INVALID_CARD,
        EFT_INPUT_TIMEOUT,
        EFT_USER_CANCELLED,
        /// <summary>
        /// These two take 29 and 30, though they are listed before the 19 to 28 run.
        /// </summary>
        EFT_SHARED_SECRET_INVALID = 0x1d,
        EFT_SHARED_SECRET_AUTH,
        /// <summary>
        /// 0x13 is 19, right after EFT_USER_CANCELLED; this run ends at EFT_TIP_INPUT with 28.
        /// </summary>
        EFT_INVALID_SIGNATURE = 0x13,
        EFT_WAITING_CARD,
        EFT_CARD_INSERTED,
        EFT_APPLICATION_SELECTION,
        EFT_APPLICATION_CONFIRMATION,
        EFT_AMOUNT_VALIDATION,
        EFT_PIN_INPUT,
        EFT_MANUAL_CARD_INPUT,
        EFT_WAITING_CARD_REMOVAL,
        EFT_TIP_INPUT,
        /// <summary>
        /// 0x1f is 31; this run ends at EFT_ACCOUNT_TYPE_SELECTION with 45.
        /// </summary>
        EFT_WAITING_SIGNATURE = 0x1f,
        EFT_WAITING_HOST_CONNECT,
        EFT_WAITING_HOST_SEND,
        EFT_WAITING_HOST_RECEIVE,
        EFT_WAITING_HOST_DISCONNECT,
        EFT_PIN_INPUT_COMPLETED,
        EFT_POS_CANCELLED,
        EFT_REQUEST_INVALID,
        EFT_CARD_CANCELLED,
        EFT_CARD_BLOCKED,
        EFT_REQUEST_AUTH_TIMEOUT,
        EFT_REQUEST_PAYMENT_TIMEOUT,
        EFT_RESPONSE_AUTH_TIMEOUT,
        EFT_RESPONSE_PAYMENT_TIMEOUT,
        EFT_ACCOUNT_TYPE_SELECTION,
        Unknown = 0
    }
}
