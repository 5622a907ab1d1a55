/*
 * Names the ways a device can be connected, plus an Unknown member.
 */
namespace com.calranix.api
{
    public enum ConnectionMethod
    {
        USB,
        BLUETOOTH,
        SERIAL,
        HTTPS,
        SIMULATOR,
        Unknown
    }
}
