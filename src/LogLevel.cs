/*
 * Logging verbosity levels, numbered 0 for None up to 4 for Debug.
 */
namespace com.calranix.api
{
    public enum LogLevel
    {
        None,
        Error,
        Info,
        Full,
        Debug
    }
}
