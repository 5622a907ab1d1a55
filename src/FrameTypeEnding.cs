/*
 * Marks a frame as single or as head, body or end of multipart.
 */
namespace com.calranix.api
{
    internal enum FrameTypeEnding
    {
        SingleFrame,
        MultipartHead,
        MultipartBody,
        MultipartEnd
    }
}
