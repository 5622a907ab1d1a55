namespace com.calranix.api
{
    /// <summary>
    /// Status Code received during (possible) transaction cycle
    /// </summary>
    public enum Status : byte
    {
        /// <summary>
        /// Undefined status
        /// </summary>
        Undefined = 0,
        /// <summary>
        /// Succeeded the transaction
        /// </summary>
        Success,
        /// <summary>
        /// Invalid data
        /// </summary>
        InvalidData,
        /// <summary>
        /// Processing error
        /// </summary>
        ProcessingError,
        /// <summary>
        /// Command not allowed
        /// </summary>
        CommandNotAllowed,
        /// <summary>
        /// Connection not initialised (Serial port not set)
        /// </summary>
        NotInitialised,
        /// <summary>
        /// Connection timeout
        /// </summary>
        ConnectTimeout,
        /// <summary>
        /// Connection error
        /// </summary>
        ConnectError,
        /// <summary>
        /// Sending data error
        /// </summary>
        SendingError,
        /// <summary>
        /// Error reading data
        /// </summary>
        ReceivingError,
        /// <summary>
        /// No data available
        /// </summary>
        NoDataAvailable,
        /// <summary>
        /// Transaction not allowed
        /// </summary>
        TransactionNotAllowed,
        /// <summary>
        /// Unsupported Currency
        /// </summary>
        UnsupportedCurrency,
        /// <summary>
        /// No Host Available
        /// </summary>
        NoHostAvailable,
        /// <summary>
        /// Card Reader Error
        /// </summary>
        CardReaderError,
        /// <summary>
        /// Card reading failed
        /// </summary>
        CardReadingFailed,
        /// <summary>
        /// Invalid card
        /// </summary>
        InvalidCard,
        /// <summary>
        /// Waiting input timeout
        /// </summary>
        InputTimeout,
        /// <summary>
        /// User cancel the process
        /// </summary>
        UserCancelled,
        /// <summary>
        /// SignatureInvalid
        /// </summary>
        InvalidSignature,
        /// <summary>
        /// Waiting for card 
        /// </summary>
        WaitingForCard,
        /// <summary>
        /// Card Inserted
        /// </summary>
        CardInserted,
        /// <summary>
        /// Selecting application
        /// </summary>
        ApplicationSelection,
        /// <summary>
        /// Confirming application
        /// </summary>
        ApplicationConfirmation,
        /// <summary>
        /// Validating amount
        /// </summary>
        AmountValidation,
        /// <summary>
        /// Inputting pin
        /// </summary>
        PinInput,
        /// <summary>
        /// Inputing manually card details
        /// </summary>
        ManualCardInput,
        /// <summary>
        /// Waiting card removal
        /// </summary>
        WaitingForCardRemoval,
        /// <summary>
        /// Tip input
        /// </summary>
        TipInput,
        /// <summary>
        /// Device is not authenticated
        /// </summary>
        SharedSecretInvalid,
        /// <summary>
        /// Authenticating Device
        /// </summary>
        SharedSecretAuth,
        /// <summary>
        /// Waiting for signature
        /// </summary>
        WaitingSignature,
        /// <summary>
        /// Waiting for Host Connection
        /// </summary>
        WaitingHostConnect,
        /// <summary>
        /// Sending data to he host
        /// </summary>
        WaitingHostSend,
        /// <summary>
        /// Receiving data from the host
        /// </summary>
        WaitingHostReceive,
        /// <summary>
        /// Host diconnection
        /// </summary>
        WaitingHostDisconnect,
        /// <summary>
        /// PIN Input completed
        /// </summary>
        PinInputCompleted,
        /// <summary>
        /// Point-of-Sales cancelled the process
        /// </summary>
        PosCancelled,
        /// <summary>
        /// Invalid request
        /// </summary>
        RequestInvalid,
        /// <summary>
        /// Card Cancelled
        /// </summary>
        CardCancelled,
        /// <summary>
        /// Card Blocked
        /// </summary>
        CardBlocked,
        /// <summary>
        /// Request message can not be established within requested authorisation period
        /// </summary>
        RequestAuthTimeout,
        /// <summary>
        /// equest message cannot be established within requested payment period
        /// </summary>
        RequestPaymentTimeout,
        /// <summary>
        /// Response from host cannot be established within requested authorisation period
        /// </summary>
        ResponseAuthTimeout,
        /// <summary>
        /// Response from host cannot be established within requested payment period
        /// </summary>
        ResponsePaymentTimeout,
        /// <summary>
        /// SAM card swiped
        /// </summary>
        IccCardSwiped,
        /// <summary>
        /// Check if card is inside
        /// </summary>
        RemoveCard,
        /// <summary>
        /// Scan option is not supported. Check if device has the FWID
        /// </summary>
        ScannerIsNotSupported,
        /// <summary>
        /// Scanner event. Scanner is inside a mode. Trying again the scan opetarion should be enough
        /// </summary>
        ScannerEvent,
        /// <summary>
        /// Low battery event. Status report about battery is needed
        /// </summary>
        BatteryTooLow,
        /// <summary>
        /// Account type selection
        /// </summary>
        AccountTypeSelection,
        /// <summary>
        /// Only available in Bluetooth mode 
        /// </summary>
        BtIsNotSupported,
        /// <summary>
        /// Payment code selection. Also is needed to call sale 
        /// </summary>
        PaymentCodeSelection,
        /// <summary>
        /// Every member takes its value from its position. Undefined is 0 and each following member
        /// adds one, so PartialApproval is 53 and PrintingCustomerReceipt is 58. Inserting,
        /// removing or reordering a member shifts every value after it, so any status number stored
        /// or exchanged elsewhere would change meaning. New codes belong at the end, and because
        /// the underlying type is byte, no value may go above 255.
        /// </summary>
        PartialApproval,
        /// <summary>
        /// Amount due validation
        /// </summary>
        AmountDueValidation,
        /// <summary>
        /// Invalid url input on register or printer configuration
        /// </summary>
        InvalidUrl,
        /// <summary>
        /// Waiting for receipt command on printer device
        /// </summary>
        WaitingCustomerReceipt,
        /// <summary>
        /// Printing merchant receipt from the device
        /// </summary>
        PrintingMerchantReceipt,
        /// <summary>
        /// Printing customer receipt from device
        /// </summary>
        PrintingCustomerReceipt,
    }
}
