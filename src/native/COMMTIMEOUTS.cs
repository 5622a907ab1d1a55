/*
 * Holds the five serial-port timeout values of the Win32 COMMTIMEOUTS structure, and its field
 * order must match the native layout.
 */
namespace com.calranix.api.native
{
    internal struct COMMTIMEOUTS
    {
        public uint ReadIntervalTimeout;
        public uint ReadTotalTimeoutMultiplier;
        public uint ReadTotalTimeoutConstant;
        public uint WriteTotalTimeoutMultiplier;
        public uint WriteTotalTimeoutConstant;
    }
}
