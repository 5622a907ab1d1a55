/*
 * Field encodings that ParsingRule entries reference: BCD, BINARY or ALPHA.
 */
namespace com.calranix.api
{
    internal enum ParsingFormat
    {
        BCD,
        BINARY,
        ALPHA
    }
}
