namespace com.calranix.api
{
    /// <summary>
    /// Control bytes of the link protocol; Frame.ControlCharacters holds the same values.
    /// </summary>
    internal static class Constants
    {
        public const byte STX = 0x02;
        public const byte END_OF_SESSION = 0x04;
        public const byte ACK = 0x06;
        public const byte DLE = 0x10;
        public const byte NAK = 0x15;
    }
}
