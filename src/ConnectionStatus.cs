/*
 * Lists link states, including the transitional Connecting, Disconnecting and Initializing.
 */
namespace com.calranix.api
{
    public enum ConnectionStatus
    {
        Connected,
        Connecting,
        Disconnected,
        Disconnecting,
        NotConfigured,
        Initializing
    }
}
