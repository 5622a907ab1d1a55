/*
 * Callback that receives a frame plus the kind of event it signals.
 */
namespace com.calranix.api
{
    internal interface IEftEvent
    {
        void OnEftEvent(FrameReceivedType type, Frame frame);
    }
}
