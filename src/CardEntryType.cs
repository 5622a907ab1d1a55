namespace com.calranix.api

{
    /// <summary>
    /// Tells how the card was presented to the terminal.
    /// </summary>
    public enum CardEntryType
    {
        /// <summary>
        /// Zero, so an uninitialized field reads as UNDEFINED.
        /// </summary>
        UNDEFINED = 0,
        /// <summary>
        /// Magnetic card reader
        /// </summary>
        MSR = 1,
        /// <summary>
        /// ICC card reader
        /// </summary>
        ICC = 2,
        /// <summary>
        /// Card not present
        /// </summary>
        CNP = 3
    }
}
