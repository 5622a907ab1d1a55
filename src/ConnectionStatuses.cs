/*
 * Gives a connection status's name through EnumHelper's name lookup.
 */
namespace com.calranix.api {
	internal static class ConnectionStatuses {
		public static string ToString(this ConnectionStatus connectionStatus) {
			return EnumHelper.GetName(typeof(ConnectionStatus), connectionStatus);
		}
	}
}
