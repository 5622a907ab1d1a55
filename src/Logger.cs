/*
 * Routes SDK log messages to EventHandler when their level passes a static threshold, and prefixes
 * each one with a day-and-time stamp. LogDirect skips both the filter and the stamp.
 */
using System;
using System.Runtime.CompilerServices;

namespace com.calranix.api {

    /// <summary>  Abstraction for all logging methods in the api.
    /// </summary>
    internal sealed class Logger {

        private static LogLevel currentLogLevel = LogLevel.Info; //sdk level logging

        /// <summary>
        /// Synchronized on a static method locks on the Logger type, so the three Log overloads run
        /// one at a time across threads.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Log(LogLevel level, string message) {
            // Compares the enum's integer values, so a message passes only when its level's value
            // is at most the current level's value.
            if ((int)currentLogLevel >= (int)level) {
                EventHandler.GetInstance().OnMessageLogged(level, DateTime.Now.ToString("dd:HH:mm:ss:fff ") + message);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Log(object obj) {
            Log(LogLevel.Debug, obj.ToString());
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Log(LogLevel level, object obj) {
            Log(level, obj.ToString());
        }

        public static void SetLogLevel(LogLevel logLevel) {
            // This message is logged before the change, so the old threshold decides whether it
            // appears.
            Log(LogLevel.Info, "Setting the logging level of SDK to " + logLevel);
            currentLogLevel = logLevel;
        }

        public static void LogDirect(LogLevel level, string message) {
            EventHandler.GetInstance().OnMessageLoggedDirect(level, message);
        }
    }
}
