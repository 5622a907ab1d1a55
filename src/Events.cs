/*
 * Declares the listener interfaces that callers implement to receive callbacks. Each interface is
 * registered separately with EventHandler, which keeps one list per interface and calls its
 * methods from thread-pool threads.
 */
using System.Collections.Generic;
using StatusInfo = com.calranix.api.StatusInfo;
using TransactionResult = com.calranix.api.TransactionResult;

namespace com.calranix.api
{
    public class Events
    {
        /// <summary>
        /// Transaction-flow callbacks. DeviceDiscoveryFinished receives the whole list of found
        /// devices at once.
        /// </summary>
        public interface Required
        {
            void SignatureRequired(SignatureRequest request, Device device);

            void EndOfTransaction(TransactionResult result, Device device);

            void DeviceDiscoveryFinished(List<Device> devices);
        }

        public interface Status
        {
            void ConnectionStatusChanged(ConnectionStatus status, Device device);

            void CurrentTransactionStatus(StatusInfo info, Device device);
        }

        public interface Log
        {
            void DeviceLogsReady(string logs, Device device);

            void OnMessageLogged(LogLevel level, string message);
        }

        /// <summary>
        /// PendingTransactionResult carries only the device; the result follows through
        /// TransactionResultReady.
        /// </summary>
        public interface PendingResults
        {
            void PendingTransactionResult(Device device);

            void TransactionResultReady(TransactionResult transactionResult, Device device);
        }

        public interface ReportResult
        {
            void ReportResult(TypeOfResult type, string report, DeviceStatus status, Device device);
        }
    }
}
