using System;

namespace com.calranix.api
{
    /// <summary>
    /// Type of request object received after a request
    /// </summary>
    public enum TypeOfResult
    {
        /// <summary>
        /// A new status report
        /// </summary>
        STATUS,
        /// <summary>
        /// A new report
        /// </summary>
        REPORT,
        /// <summary>
        /// Generate a new dynamic name for BT connection if required
        /// </summary>
        BLUETOOTHNAME,
        /// <summary>
        /// EMVConfiguration
        /// </summary>
        EMVCONFIGURATION,
    }

}
