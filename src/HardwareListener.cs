/*
 * Callback contract notified when hardware connects or disconnects.
 */
namespace com.calranix.api
{
    internal interface HardwareListener
    {
        void OnDisconnect();
        void OnConnect();
    }
}
