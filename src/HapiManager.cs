using System;

namespace com.calranix.api {
    /// <summary>
    /// Static entry points that need the connection manager stored by the Hapi constructor.
    /// </summary>
    public class HapiManager {
        internal static ConnectionManager connectionManager;
        /// <summary>
        /// This mirrors the level last set through Hapi.SetLogLevel. It starts at Info, matching
        /// the Logger default.
        /// </summary>
        internal static LogLevel logLevel = LogLevel.Info; //API level logging.

        /// <summary>
        /// Settings that control HAPI.
        /// </summary>
        public class Settings {
            /// <summary>
            /// How many send attempts can be done for sending a message to the device.
            /// When the device responds to the message with a NACK, this is used as a limit for the amount of attempts
            /// allowed.
            /// </summary>
            public static int SendToDeviceMaxAttempts = 10;

            /// <summary>
            /// Should HAPI automatically try to reconnect to the device?
            ///
            /// Note that this will not try to automatically retrieve the results of transactions if they mark
            /// themselves as ambiguous.
            /// In these cases, the developer needs to use the {@link EventHandler#FAILED_TO_RECOVER_PENDING_TRX}
            /// event to request them manually.
            ///
            /// The default value is true.
            /// </summary>
            public static bool AutomaticReconnection = true;

            /// <summary>
            /// Should HAPI reconnect until it recovers the lost transaction?
            /// If the transaction was a card tokenization, it will try to recover the next card tokenization request
            /// since the last.
            /// Terminal > 1.16
            /// False by default.
            /// </summary>
            public static bool AutoRecoverTransactionResult { get; set; }
        }

        /// <summary>
        /// This throws until a Hapi has been constructed. Every static helper below that reaches
        /// the connection manager depends on it.
        /// </summary>
        internal static ConnectionManager GetConnectionManager() {
            if (connectionManager == null) {
                throw new ArgumentException("ConnectionManager cannot be null. Please initialize hapi first.");
            }
            return connectionManager;
        }

        /// <summary> Get the current log level from HAPI.</summary>
        /// <returns>The current log level.</returns>
        public static LogLevel GetLogLevel() {
            return logLevel;
        }

        /// <summary> Return the current default shared secret being used by the API.</summary>
        /// <returns>The default shared secret.</returns>
        public static string GetDefaultSharedSecret() {
            return GetConnectionManager().GlobalSharedSecret;
        }

        /// <summary> Check if the connection is currently in a transaction.</summary>
        /// <returns>True if in a transaction, false otherwise.</returns>
        public static bool InTransaction() {
            // If no default device is set, the overload below returns false.
            return InTransaction(GetConnectionManager().GetDefaultDevice());
        }

        /// <summary> Check if the specified connection is currently in a transaction.</summary>
        /// <returns>True if in a transaction, false otherwise.</returns>
        public static bool InTransaction(Device device) {
            if (device == null) {
                Logger.Log(LogLevel.Info, "Unable to check on a null device");
                return false;
            }
            // The answer comes from the active connection; the device argument is only checked for
            // null.
            Connection connection = GetConnectionManager().ActiveConnection;
            if (connection == null || connection.Device == null) {
                Logger.Log(LogLevel.Info, "Device is not connected.");
                return false;
            }
            return connection.IsCommunicating();
        }

        /// <summary> Get the current version of HAPI</summary>
        /// <returns>The current version of HAPI.</returns>
        public static Version GetSdkVersion() {
            return typeof(Hapi).Assembly.GetName().Version;
        }

        /// <summary> Check if there are pending results available to be recovered.</summary>
        /// <returns>True if there are pending results, false otherwise.</returns>
        public static bool IsTransactionResultPending() {
            return IsTransactionResultPending(GetConnectionManager().GetDefaultDevice());
        }

        /// <summary> Check if the specified connection has any pending results available to be recovered.</summary>
        /// <returns>True if there are pending results, false otherwise.</returns>
        public static bool IsTransactionResultPending(Device device) {
            if (device == null) {
                Logger.Log(LogLevel.Info, "Unable to check on a null device");
                return false;
            }
            Connection connection = GetConnectionManager().ActiveConnection;
            if (connection == null || connection.Device == null) {
                Logger.Log(LogLevel.Info, "Device is not connected.");
                return false;
            }

            try {
                // A non-EftConnection active connection fails the cast. The catch-all turns that,
                // or any error from Logic, into false.
                return ((EftConnection)connection).Logic.IsTransactionResultPending();
            } catch {
                Logger.Log(LogLevel.Info, "Unable to verify that a TransactionResult is pending.");
                return false;
            }
        }
    }
}
