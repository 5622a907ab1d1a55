/*
 * Kinds of frame event passed to IEftEvent.OnEftEvent along with the frame.
 */
namespace com.calranix.api
{
    public enum FrameReceivedType
    {
        FrameReceived,
        FaultyFrameReceived,
        PositiveACKReceived,
        NegativeACKReceived,
        EndOfSessionReceived,
        WriteFrame
    }
}
