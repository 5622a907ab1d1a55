using System;
using System.Collections.Generic;
using System.Reflection;

namespace com.calranix.api {

    /// <summary>  This is the middle interface for interaction with the rest of Hapi Soft API
    ///  by way of bindings for the SDK. The provided interface to the SDK ensures that
    /// the API methods are called in the correct order and syntax.
    /// Access to instances of this class is achieved with
    /// {@link HapiFactory#getAsyncInterface(Events.Required)}.
    /// To simply make an async card payment {@link #sale(BigInteger, Currency)} would be
    /// run however subscription to
    /// {@link Events.Required EventHandler.Required}
    /// and implementation of
    /// {@link Events.Required.Required(RequiredEvent, string, Dictionary)}
    /// and
    /// {@link Events.Status EventHandler.StatusNotification} are mandatory for communcation.
    /// </summary>
    public class Hapi {

        private ConnectionManager connectionManager;

        /// <param name="connectionManager">Connection manager responsible for the device connection.</param>
        internal Hapi(ConnectionManager connectionManager) {
            // The static HapiManager helpers read this field. If it is not set,
            // HapiManager.GetConnectionManager throws, so it must be assigned before any of them
            // can be used.
            this.connectionManager = connectionManager;
            HapiManager.connectionManager = connectionManager;
            // Building a Hapi starts hardware monitoring straight away. StartMonitoringConnections
            // is only needed after StopMonitoringConnections.
            connectionManager.StartHardwareMonitor();
        }

        /// <summary> If our shared secret is different we need to notify as well</summary>
        /// <param name="defaultSharedSecret">Default shared secret.</param>
        public Hapi DefaultSharedSecret(string defaultSharedSecret) {
            // A null secret is logged and ignored, but the instance is still returned so chained
            // calls carry on. The caller gets no signal that nothing changed.
            if (defaultSharedSecret == null) {
                Logger.Log(LogLevel.Info, "Unable to set a null default shared secret");
                return this;
            }
            connectionManager.DefaultSharedSecret(defaultSharedSecret);
            return this;
        }

        /// <summary>  Start the connection with a device.
        /// </summary>
        /// <param name="device">Device.</param>
        public bool Connect(Device device) {
            // A null device gives false without touching the connection manager.
            if (device == null) {
                Logger.Log(LogLevel.Info, "Unable to use a null device");
                return false;
            }
            return connectionManager.Connect(device);
        }

        /// <summary> Essentially the same as connect, but returns an instance of this class so that method
        /// calls may be chained. Tell the API what device to use for communication with
        /// the PED.
        /// </summary>
        /// <param name="device">Device.</param>
        public Hapi UseDevice(Device device) {
            if (device == null) {
                Logger.Log(LogLevel.Info, "Unable to use a null device");
                return this;
            }
            // The result of Connect is discarded so the call can chain. Use Connect instead when
            // the caller needs to know whether the connection succeeded.
            connectionManager.Connect(device);
            return this;
        }

        /* REQUIRED EVENT HANDLER BLOCK START*/
        /// <summary>
        /// Adds the required event handler which returns information regarding events that require action 
        /// </summary>
        /// <returns>if the listener has been added</returns>
        /// <param name="listener">a <see cref="EventHandler.Required"/></param>
        public bool AddRequiredEventHandler(Events.Required listener) {
            // Every Add and Remove handler method goes to the single EventHandler instance. A
            // handler registered through one Hapi therefore applies to every Hapi in the process.
            // The bool is whatever RegisterEvents reports.
            return EventHandler.GetInstance().RegisterEvents(listener);
        }

        /// <summary>
        /// Adds the status notification event handler which returns general status information.  
        /// </summary>
        /// <returns>if the listener has been added</returns>
        /// <param name="listener">a <see cref="EventHandler.StatusNotification"/></param>
        public bool AddStatusNotificationEventHandler(Events.Status listener) {
            return EventHandler.GetInstance().RegisterEvents(listener);
        }

        /// <summary>
        /// Adds the debug notification event handler which returns information about what is happening within the SDK
        /// Note: Not available on mobile
        /// </summary>
        /// <returns>if the listener has been added</returns>
        /// <param name="listener">a <see cref="EventHandler.Log"/></param>
        public bool AddLogEventHandler(Events.Log listener) {
            return EventHandler.GetInstance().RegisterEvents(listener);
        }

        /// <summary>
        /// Adds the pending results event handler which returns pending results when available.
        /// </summary>
        /// <returns>if the listener has been added</returns>
        /// <param name="listener">a <see cref="EventHandler.PendingResults"/></param>
        public bool AddPendingResultsEventHandler(Events.PendingResults listener) {
            return EventHandler.GetInstance().RegisterEvents(listener);
        }

        /// <summary>
        /// Adds the pending report event handler.
        /// </summary>
        /// <returns>The pending report event handler.</returns>
        /// <param name="listener">Listener.</param>
        public bool AddPendingReportEventHandler(Events.ReportResult listener) {
            return EventHandler.GetInstance().RegisterEvents(listener);
        }

        /// <summary>
        /// Removes the required event handler which returns information regarding events that require action 
        /// </summary>
        /// <returns>if the listener has been removed</returns>
        /// <param name="listener">a <see cref="EventHandler.Required"/></param>
        public bool RemoveRequiredEventHandler(Events.Required listener) {
            // Removal goes through the same shared EventHandler that registration used.
            return EventHandler.GetInstance().UnregisterEvents(listener);
        }

        /// <summary>
        /// Removes the status notification event handler which returns general status information.  
        /// </summary>
        /// <returns>if the listener has been removed</returns>
        /// <param name="listener">a <see cref="EventHandler.StatusNotification"/></param>
        public bool RemoveStatusNotificationEventHandler(Events.Status listener) {
            return EventHandler.GetInstance().UnregisterEvents(listener);
        }

        /// <summary>
        /// Removes the debug notification event handler which returns information about what is happening within the SDK
        /// Note: Not available on mobile
        /// </summary>
        /// <returns>if the listener has been removed</returns>
        /// <param name="listener">a <see cref="EventHandler.Log"/></param>
        public bool RemoveLogEventHandler(Events.Log listener) {
            return EventHandler.GetInstance().UnregisterEvents(listener);
        }
        /// <summary>
        /// Removes the pending results event handler which returns pending results when available. 
        /// </summary>
        /// <returns>if the listener has been removed</returns>
        /// <param name="listener">a <see cref="EventHandler.PendingResults"/></param>
        public bool RemovePendingResultsEventHandler(Events.PendingResults listener) {
            return EventHandler.GetInstance().UnregisterEvents(listener);
        }

        /// <summary>
        /// Removes the pending report event handler.
        /// </summary>
        /// <returns>The pending report event handler.</returns>
        /// <param name="listener">Listener.</param>
        public bool RemovePendingReportEventHandler(Events.ReportResult listener) {
            return EventHandler.GetInstance().UnregisterEvents(listener);
        }

        /* REQUIRED EVENT HANDLER BLOCK END*/

        /// <summary>  Search for available devices. 
        /// The search is an asynchronous process from the API so instead of a return being
        /// from the method the results are fed back through EventHandler using
        /// {@link Events.Device EventHandler.Device}.
        /// </summary>
        public void ListDevices(ConnectionMethod method) {
            // Nothing is returned here. The found devices arrive later through the device
            // discovery event, raised from a background thread.
            connectionManager.ListDevicesAsync(method);
        }

        ///<summary> 	Disconnect the default device.
        ///</summary>
        ///
        public bool Disconnect() {
            Logger.Log(LogLevel.Debug, "Hapi.Disconnect");
            // If there is no default device, the overload below logs and returns false.
            return Disconnect(connectionManager.GetDefaultDevice());
        }

        ///<summary> 	Disconnect the specified device.
        ///</summary>
        ///<param name="device">Device to disconnect.</param>
        ///
        public bool Disconnect(Device device) {
            if (device == null) {
                Logger.Log(LogLevel.Info, "Unable to disconnect from a null device.");
                return false;
            }
            return connectionManager.Disconnect(device);
        }

        /// <summary>
        /// Updates the default device in combination with the Downloader using {@link Downloader#update()}
        /// </summary>
        public bool Update() {
            // Falls through to the null check below when no default device is set.
            return Update(connectionManager.GetDefaultDevice());
        }

        /// <summary>
        /// Updates with the specified device. Note if the device is not connected the API will be unable to perform the update.
        /// </summary>
        /// <returns><c>true</c>, if update was sent to device, <c>false</c> otherwise.</returns>
        /// <param name="device">Targeted Device.</param>
        public bool Update(Device device) {
            if (device == null) {
                Logger.Log(LogLevel.Info, "Unable to update a null device.");
                return false;
            }

            // The payload is empty. True means only that the request was handed to the device, not
            // that the update finished.
            return connectionManager.SendToDevice(device, Code.FinancialInitialisationRequest, new Dictionary<string, object>());
        }

        /// <summary> 	Set the given parameter to the value given.
        ///  settable Device Parameters:
        ///						{@link DeviceParameter#GATEWAY_HOSTNAME gATEWAY_HOSTNAME},
        ///						{@link DeviceParameter#GATEWAY_PATH gATEWAY_PATH},
        ///						{@link DeviceParameter#GATEWAY_PORT gATEWAY_PORT},
        ///						{@link DeviceParameter#LOG_LEVEL lOG_LEVEL},
        ///						{@link DeviceParameter#MERCHANT_ADDRESS1 mERCHANT_ADDRESS1},
        ///						{@link DeviceParameter#MERCHANT_ADDRESS2 mERCHANT_ADDRESS2},
        ///						{@link DeviceParameter#MERCHANT_ADDRESS3 mERCHANT_ADDRESS3},
        ///						{@link DeviceParameter#MERCHANT_ADDRESS4 mERCHANT_ADDRESS4},
        ///						{@link DeviceParameter#MERCHANT_IDENTIFIER mERCHANT_IDENTIFIER},
        ///						{@link DeviceParameter#MERCHANT_NAME mERCHANT_NAME},
        ///						{@link DeviceParameter#TERMINAL_IDENTIFIER tERMINAL_IDENTIFIER}
        /// </summary>
        /// <returns><c>true</c> if the request is successfully sent to device, <c>false</c> otherwise</returns>
        /// <param name="param">Param selected for change.</param>
        /// <param name="value">Desired value of the parameter.</param>
        public bool SetParameter(DeviceParameter param, string value) {
            return SetParameter(param, value, connectionManager.GetDefaultDevice());
        }

        /// <summary> Set the given parameter to the value given.
        /// Not available on mobile - use UI
        ///
        /// settable Device Parameters:
        ///						{@link DeviceParameter#GATEWAY_HOSTNAME gATEWAY_HOSTNAME},
        ///						{@link DeviceParameter#GATEWAY_PATH gATEWAY_PATH},
        ///						{@link DeviceParameter#GATEWAY_PORT gATEWAY_PORT},
        ///						{@link DeviceParameter#LOG_LEVEL lOG_LEVEL},
        ///						{@link DeviceParameter#MERCHANT_ADDRESS1 mERCHANT_ADDRESS1},
        ///						{@link DeviceParameter#MERCHANT_ADDRESS2 mERCHANT_ADDRESS2},
        ///						{@link DeviceParameter#MERCHANT_ADDRESS3 mERCHANT_ADDRESS3},
        ///						{@link DeviceParameter#MERCHANT_ADDRESS4 mERCHANT_ADDRESS4},
        ///						{@link DeviceParameter#MERCHANT_IDENTIFIER mERCHANT_IDENTIFIER},
        ///						{@link DeviceParameter#MERCHANT_NAME mERCHANT_NAME},
        ///						{@link DeviceParameter#TERMINAL_IDENTIFIER tERMINAL_IDENTIFIER}
        /// </summary>
        /// <returns><c>true</c> if the request is successfully sent to device, <c>false</c> otherwise.</returns>
        /// <param name="param">Param selected for change.</param>
        /// <param name="value">Desired value of parameter.</param>
        /// <param name="device">Targeted Device.</param>
        public bool SetParameter(DeviceParameter param, string value, Device device) {
            if (device == null) {
                Logger.Log(LogLevel.Info, "Unable to set parameters to a null device.");
                return false;
            }
            if (value == null) {
                Logger.Log(LogLevel.Info, "Unable to set parameters. Invalid value");
                return false;
            }
            // The single entry is keyed by the device tag for the parameter. It becomes the only
            // child element of the command.
            Dictionary<string, object> map = new Dictionary<string, object> {
                {DeviceParameters.Tag(param), value}
            };
            // The command element is "set" plus the enum member name, not the tag. For example,
            // BluetoothName produces an element named setBluetoothName that wraps the tagged
            // value.
            bool ret = connectionManager.SendToDevice(device, Code.CommandRequest, Util.SimpleDataMap(Parser.MapToXml("set" + param, map)));
            // The local device name is changed only when the send succeeded, and only for
            // BluetoothName. It reflects what was sent, not anything the device confirmed.
            if (ret && param == DeviceParameter.BluetoothName) {
                device.Name = value;
            }
            return ret;
        }

        /// <summary>  Get the requested parameter.
        /// </summary>
        /// <param name="param">parameter to request.</param>
        internal bool GetProperty(DeviceProperty param) {
            return GetProperty(param, connectionManager.GetDefaultDevice());
        }

        /// <summary>  Get the requested parameter.
        /// </summary>
        /// <param name="param">parameter to request.</param>
        /// <param name="device">the <see cref="com.calranix.api.shared.Device"/> to send
        /// the request to device.</param>
        private bool GetProperty(DeviceProperty param, Device device) {
            if (device == null) {
                Logger.Log(LogLevel.Info, "Unable to get property from a null device.");
                return false;
            }
            // An empty map yields a command element with no children.
            Dictionary<string, object> map = new Dictionary<string, object> { };
            // Unlike SetParameter, the element name here is "get" plus the property tag rather
            // than the enum member name.
            return connectionManager.SendToDevice(device, Code.CommandRequest, Util.SimpleDataMap(Parser.MapToXml("get" + DeviceProperties.Tag(param), map)));
        }

        /// <summary> 	Set the current level of logging.
        /// Not Available on mobile (use UI)
        /// Valid levels are:	{@link LogLevel#INFO lOG_INFO},
        ///						{@link LogLevel#DEBUG lOG_DEBUG},
        ///						{@link LogLevel#ERROR lOG_ERROR} and 
        ///						{@link LogLevel#EXCEPTION lOG_EXCEPTION}
        /// </summary>
        /// <returns><c>true</c>, if log level was set, <c>false</c> otherwise.</returns>
        /// <param name="level">Desired Log Level.</param>
        public bool SetLogLevel(LogLevel level) {
            return SetLogLevel(level, connectionManager.GetDefaultDevice());
        }

        /// <summary> 	Set the current level of logging.
        /// Not Available on mobile (use UI)
        /// Valid levels are:	{@link LogLevel#INFO lOG_INFO},
        ///						{@link LogLevel#DEBUG lOG_DEBUG},
        ///						{@link LogLevel#ERROR lOG_ERROR} and 
        ///						{@link LogLevel#EXCEPTION lOG_EXCEPTION}
        /// </summary>
        /// <returns><c>true</c>, if log level was set, <c>false</c> otherwise.</returns>
        /// <param name="level">Desired Log Level.</param>
        /// <param name="device">Targeted device.</param>
        public bool SetLogLevel(LogLevel level, Device device) {
            // The SDK level and HapiManager.logLevel are updated before the device check, so the
            // new level applies locally even when no device is available.
            Logger.SetLogLevel(level);
            HapiManager.logLevel = level;
            if (device == null) {
                Logger.Log(LogLevel.Info, "Unable to set logLevel to a null device. " + "The logLevel will be saved and sent when a connection has been made");
                // With no device this still returns true, because the level has been stored
                // locally.
                return true;
            }

            // Here the result reflects only whether the level was sent to the device.
            return connectionManager.SendToDevice(device, Code.SetLogLevelRequest, Util.SimpleDataMap(level));
        }

        /// <summary> 	Get device logs from the default device.
        /// </summary>
        public bool GetDeviceLogs() {
            return GetDeviceLogs(connectionManager.GetDefaultDevice());
        }

        /// <summary> 	Get device logs from a specific device.
        ///Not supported on mobile
        /// </summary>
        /// <param name="device">Device to read from.</param>
        public bool GetDeviceLogs(Device device) {
            if (device == null) {
                Logger.Log(LogLevel.Info, "Unable to get device logs on a null device.");
                return false;
            }
            // The payload is empty; the logs come back asynchronously.
            return connectionManager.SendToDevice(device, Code.GetLogInfoRequest, new Dictionary<string, object>());
        }

        /// <summary>  Sets the default shared secret
        /// </summary>
        /// <param name="sharedSecret">the new shared secret.</param>
        public void SetSharedSecret(string sharedSecret) {
            // This overload returns nothing. A missing default device or a null secret is only
            // logged.
            SetSharedSecret(sharedSecret, connectionManager.GetDefaultDevice());
        }

        /// <summary>  Sets the shared secret for the given device device
        /// </summary>
        /// <param name="sharedSecret">the new shared secret.</param>
        /// <param name="device">for which this shared secret will be set.</param>
        public void SetSharedSecret(string sharedSecret, Device device) {
            if (device == null) {
                Logger.Log(LogLevel.Info, "Unable to set a shared secret on a null device.");
                return;
            }
            // Only null is rejected; an empty string is passed on to the connection manager.
            if (sharedSecret == null) {
                Logger.Log(LogLevel.Info, "Unable to set parameters. Invalid sharedSecret");
                return;
            }
            connectionManager.SetSharedSecret(device, sharedSecret);
        }

        /// <summary>  Asynchronously start monitoring for hardware connections.
        /// </summary>
        public void StartMonitoringConnections() {
            connectionManager.StartHardwareMonitor();
        }

        /// <summary>  Stop monitoring the hardware connections
        /// </summary>
        public void StopMonitoringConnections() {
            connectionManager.StopHardwareMonitor();
        }

        /// <summary>
        /// run from the invoker to request the details about a pending transaction
        /// </summary>
        public bool GetPendingTransaction() {
            return GetPendingTransaction(connectionManager.GetDefaultDevice());
        }

        /// <summary>
        /// run from the invoker to request the details about a pending transaction
        /// </summary>
        /// <param name="device">Device.</param>
        public bool GetPendingTransaction(Device device) {
            // Returns false when there is no device to ask.
            if (device == null) {
                Logger.Log(LogLevel.Info, "Unable to get device logs on a null device.");
                return false;
            }
            // The payload is empty. Details of the pending transaction arrive later through the
            // event handlers.
            return connectionManager.SendToDevice(device, Code.RecoverLostTransactionRequest, new Dictionary<string, object>());
        }

        ///<summary>
        ///Gets the Device report for EMVConfiguration 
        ///</summary>
        ///<returns><c>true</c> in case the report is fetched</returns>
        public bool GetEMVReport() {
            return GetEMVReport(connectionManager.GetDefaultDevice());
        }

        ///<summary>
        ///Gets the Device report for EMVConfiguration 
        ///</summary>
        ///<returns><c>true</c> in case the report is fetched</returns>
        ///<param name="device">Device to gather the report.</param>
        public bool GetEMVReport(Device device) {
            // The report name is fixed. A null device is caught by GetReport.
            return GetReport("EMVConfiguration", device);
        }

        ///<summary>
        /// Gets the specified report.
        ///</summary>
        ///<returns><c>true</c> in case the report is fetched</returns>
        ///<param name="report">Report to be generated.</param>
        ///<param name="device">Device to gather the report.</param>
        public bool GetReport(string report, Device device) {
            if (device == null) {
                Logger.Log(LogLevel.Info, "Unable to get device logs on a null device.");
                return false;
            }
            // Both null and empty report names are rejected before anything is sent.
            if (string.IsNullOrEmpty(report)) {
                Logger.Log(LogLevel.Info, "Need a value for the report parameter");
                return false;
            }
            Dictionary<string, object> map = new Dictionary<string, object>();
            map.Add("name", report);
            
            // The map first builds the XML body. The result looks like "<?xml version='1.0'
            // encoding='UTF-8' ?><getReport><name>EMVConfiguration</name></getReport>".
            string xmlMessage = Parser.MapToXml("getReport", map);
            // The map is cleared and reused as the payload. Without Clear, the raw "name" entry
            // would be sent next to the XML.
            map.Clear();
            map.Add(Util.DEFAULT_DATA_KEY, xmlMessage);
            return connectionManager.SendToDevice(device, Code.CommandRequest, map);
        }

        ///<summary>
        /// Gets the status
        /// Used in both data entry and pending transactions
        ///</summary>
        ///<returns><c>true</c> if the status is successfully sent to device, <c>false</c> otherwise</returns>
        public bool GetStatus() {
           return GetStatus(connectionManager.GetDefaultDevice());
        }

        ///<summary>
        /// Gets the status.
        /// Used in both data entry and pending transactions
        ///</summary>
        ///<returns><c>true</c> if the status is successfully sent to device, <c>false</c> otherwise</returns>
        ///<param name="device">Device.</param>
        public bool GetStatus(Device device) {
            if (device == null) {
                Logger.Log(LogLevel.Info, "Unable to get status on a null device.");
                return false;
            }
            // With a null map, MapToXml produces only the header and an empty getStatus element.
            return connectionManager.SendToDevice(device, Code.CommandRequest, Util.SimpleDataMap(Parser.MapToXml("getStatus", null)));
        }

        /// <summary> Return the API version</summary>
        public string Version
        {
            get
            {
                System.Version version = Assembly.GetAssembly(typeof(Hapi)).GetName().Version;
                return String.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
            }
        }

        /// <summary> Make a payment with the card payment method.
        /// There may be additional transaction parameters involved as well as in the
        /// Required event handling to act accordingly.
        ///  The response is first given by device, then depending on the listeners of {@code com.calranix.api.Events} as asynchronous response -
        /// {@code com.calranix.api.Events.Pending.PendingSaleResult}
        /// {@code com.calranix.api.Events.Status.PendingTransaction#handle(Dictionary)}  or synchronous response -
        /// {@code com.calranix.api.Events.Required.Default.onEvent}
        /// </summary>
        /// <returns><c>true</c>, if sale was sent to device, <c>false</c> otherwise.</returns>
        /// <param name="amount">Amount.</param>
        /// <param name="currency">Currency.</param>
        public bool Sale(System.Numerics.BigInteger amount, Currency currency) {
            // The cast is needed because a bare null would match both the Dictionary and the
            // Device overloads, making the call ambiguous.
            return Sale(amount, currency, (Dictionary<string, object>)null);
        }

        /// <summary> Send the sale to the given target device
        ///  The response is first given by device, then depending on the listeners of {@code com.calranix.api.Events} as asynchronous response -
        /// {@code com.calranix.api.Events.Pending.PendingSaleResult}
        /// {@code com.calranix.api.Events.Status.PendingTransaction#handle(Dictionary)}  or synchronous response -
        /// {@code com.calranix.api.Events.Required.Default.onEvent}
        /// </summary>
        /// <returns><c>true</c> if the sale was successfully sent, <c>false</c> otherwise</returns>
        /// <param name="amount">Payment amount</param>
        /// <param name="currency">Payment currency</param>
        /// <param name="device">Targeted device</param>
        public bool Sale(System.Numerics.BigInteger amount, Currency currency, Device device) {
            return Sale(amount, currency, null, device);
        }

        /// <summary> 	Make a payment with the card payment method.
        ///There may be additional transaction parameters involved as well as in the
        /// onError handling.
        /// </summary>
        /// <returns>To make a sale without tokenizing (storing) the card read,
        /// {@link #saleAndTokenizeCard(long, Currency)} to make a sale and api the reader
        /// tokenize the card.</returns>
        /// <param name="amount">Amount.</param>
        /// <param name="currency">Currency.</param>
        public bool Sale(System.Numerics.BigInteger amount, Currency currency, Dictionary<string, object> map) {
            // The transaction is sent to whatever default device the connection manager holds at
            // the time of the call.
            return Sale(amount, currency, map, connectionManager.GetDefaultDevice());
        }

        /// <summary> Send the sale to the given target device</summary>
        /// <returns><c>true</c> if the sale was successfully sent, <c>false</c> otherwise</returns>
        /// <param name="amount">Payment amount</param>
        /// <param name="currency">Payment currency</param>
        /// <param name="map">Additional parameters</param>
        /// <param name="device">Targeted device</param>
        public bool Sale(System.Numerics.BigInteger amount, Currency currency, Dictionary<string, object> map, Device device) {
            if (device == null) {
                Logger.Log(LogLevel.Info, "Unable to start transaction to a null device.");
                return false;
            }
            // Only the currency is checked here. The amount is sent as given, including zero or
            // negative values.
            if (currency == Currency.Unknown) {
                Logger.Log(LogLevel.Debug, "Unable to start transaction. Please set a valid currency or amount.");
                return false;
            }
            // The amount goes out as its decimal string, so 1250 becomes "1250". The currency goes
            // out in its sendable code form.
            Dictionary<string, object> saleMap = new Dictionary<string, object> {
                {ParsingRules.Name(ParsingRule.TRANS_AMOUNT), amount.ToString()},
                {ParsingRules.Name(ParsingRule.CURRENCY_CODE), Currencies.GetSendableCurrencyCode(currency)}
            };
            if (map != null) {
                // Dictionary.Add throws ArgumentException if the caller's map repeats the amount
                // or currency key. Extra parameters therefore cannot override those two, and a
                // clash throws instead of returning false.
                foreach (KeyValuePair<string, object> item in map) {
                    saleMap.Add(item.Key, item.Value);
                }
            }
            return connectionManager.SendToDevice(device, Code.SaleRequest, saleMap);
        }

        /// <summary>  Make a payment with the card payment method, tokenizes (securely
        /// stores) the card (if it or the terminal supports it)
        /// </summary>
        /// <returns><c>true</c> if the message was successfully sent, <c>false</c> otherwise</returns>
        /// <param name="amount">Amount.</param>
        /// <param name="currency">Currency.</param>
        public bool SaleAndTokenizeCard(System.Numerics.BigInteger amount, Currency currency) {
            // An empty map is passed so the overload below can add the tokenize flag.
            return SaleAndTokenizeCard(amount, currency, new Dictionary<string, object>());
        }

        /// <summary>  Make a payment with the card payment method, tokenizes (securely
        /// stores) the card (if it or the terminal supports it)
        /// </summary>
        /// <returns><c>true</c> if the message was successfully sent, <c>false</c> otherwise</returns>
        /// <param name="amount">Amount.</param>
        /// <param name="currency">Currency.</param>
        public bool SaleAndTokenizeCard(System.Numerics.BigInteger amount, Currency currency, Dictionary<string, object> map) {
            if (map == null) {
                map = new Dictionary<string, object>();
            }
            // The indexer overwrites an existing "tokenizeCard" entry instead of throwing. A map
            // passed in by the caller is modified in place.
            map["tokenizeCard"] = "1";
            // This always goes to the default device, because the three-argument Sale overload is
            // used.
            return Sale(amount, currency, map);
        }

        /// <summary>  Tokenizes (securely stores) the card presented from the reader on default
        /// device. When the Card has been verified and is successfully stored the API
        /// will send an event
        /// </summary>
        /// <returns><c>true</c> if the message was successfully sent, <c>false</c> otherwise</returns>
        public bool TokenizeCard() {
            return TokenizeCard(new Dictionary<string, object>());
        }

        /// <summary>  Tokenizes (securely stores) the card presented from the reader on default
        /// device. When the Card has been verified and is successfully stored the API
        /// will send an event
        /// </summary>
        /// <returns><c>true</c> if the message was successfully sent, <c>false</c> otherwise</returns>
        /// <param name="map">a <see cref="System.Collections.Generic.Dictionary"/></param>
        public bool TokenizeCard(Dictionary<string, object> map) {
            // Card tokenization always targets the default device. The map, including null, is
            // passed through unchanged.
            Device device = connectionManager.GetDefaultDevice();
            if (device == null) {
                Logger.Log(LogLevel.Info, "Unable to start transaction to a null device.");
                return false;
            }
            return connectionManager.SendToDevice(device, Code.CardTokenizationRequest, map);
        }

        /// <summary> 	Creates a new refund message. 
        /// There may be additional transaction parameters involved as well as in the
        /// <error_callback_method> handling.
        /// </summary>
        /// <returns><c>true</c>, if refund was sent, <c>false</c> otherwise.</returns>
        /// <param name="amount">Amount.</param>
        /// <param name="currency">Currency.</param>
        public bool Refund(System.Numerics.BigInteger amount, Currency currency) {
            // The cast selects the Dictionary overload over the Device overload, since a bare null
            // would be ambiguous.
            return Refund(amount, currency, (Dictionary<string, object>)null);
        }

        ///<summary> 	Creates a new refund message. 
        /// There may be additional transaction parameters involved as well as in the
        /// <error_callback_method> handling.
        /// The optional <c>pan</c> and <c>expDate</c> both have to be sent for the manual card
        /// entry to be sent.
        /// 
        /// If neither are sent in, the device will try to read a chip or swipe a magnetic
        /// stripe card.</summary>
        /// <returns><c>true</c>, if refund was sent, <c>false</c> otherwise.</returns>
        /// <param name="amount">Amount.</param>
        /// <param name="currency">Currency.</param>
        /// <param name="device">Targeted Device.</param>
        public bool Refund(System.Numerics.BigInteger amount, Currency currency, Device device) {
            return Refund(amount, currency, null, device);
        }

        /// <summary> 	Creates a new refund message. 
        /// There may be additional transaction parameters involved as well as in the
        /// <error_callback_method> handling.
        /// The optional <c>pan</c> and <c>expDate</c> both have to be sent for the manual card
        /// entry to be sent.
        /// 
        /// If neither are sent in, the device will try to read a chip or swipe a magnetic
        /// stripe card.
        /// </summary>
        /// <returns><c>true</c>, if refund was sent, <c>false</c> otherwise.</returns>
        /// <param name="amount">Amount.</param>
        /// <param name="currency">Currency.</param>
        /// <param name="map">Additional parameters.</param>
        public bool Refund(System.Numerics.BigInteger amount, Currency currency, Dictionary<string, object> map) {
            return Refund(amount, currency, map, connectionManager.GetDefaultDevice());
        }

        ///<summary> 	Creates a new refund message. 
        /// There may be additional transaction parameters involved as well as in the
        /// <error_callback_method> handling.
        /// The optional <c>pan</c> and <c>expDate</c> both have to be sent for the manual card
        /// entry to be sent.
        /// 
        /// If neither are sent in, the device will try to read a chip or swipe a magnetic
        /// stripe card.</summary>
        /// <returns><c>true</c>, if refund was sent, <c>false</c> otherwise.</returns>
        /// <param name="amount">Amount.</param>
        /// <param name="currency">Currency.</param>
        /// <param name="map">Additional parameters.</param>
        /// <param name="device">Targeted Device.</param>
        public bool Refund(System.Numerics.BigInteger amount, Currency currency, Dictionary<string, object> map, Device device) {
            if (device == null) {
                Logger.Log(LogLevel.Info, "Unable to start transaction to a null device.");
                return false;
            }
            // As in Sale, only the currency is validated; the amount is sent unchanged.
            if (currency == Currency.Unknown) {
                Logger.Log(LogLevel.Debug, "Unable to start transaction. Please set a valid currency or amount.");
                return false;
            }
            Dictionary<string, object> refundMap = new Dictionary<string, object> {
                {ParsingRules.Name(ParsingRule.TRANS_AMOUNT), amount.ToString()},
                {ParsingRules.Name(ParsingRule.CURRENCY_CODE), Currencies.GetSendableCurrencyCode(currency)}
            };
            // A caller key equal to the amount or currency key makes Add throw.
            if (map != null) {
                foreach (KeyValuePair<string, object> item in map) {
                    refundMap.Add(item.Key, item.Value);
                }
            }
            return connectionManager.SendToDevice(device, Code.RefundRequest, refundMap);
        }

        ///<summary> Creates a new refund_reversal message</summary>
        ///<returns><c>true</c>, if the refund reversal was sent, <c>false</c> otherwise.</returns>
        ///<param name="amount">Amount.</param>
        ///<param name="currency">Currency.</param>
        ///<param name="originalTransactionId">Original transaction identifier.</param>
        public bool RefundReversal(System.Numerics.BigInteger amount, Currency currency, string originalTransactionId) {
            // The cast resolves the same null ambiguity between the Dictionary and Device
            // overloads.
            return RefundReversal(amount, currency, originalTransactionId, (Dictionary<string, object>)null);
        }

        ///<summary> Creates a new refund_reversal message</summary>
        ///<returns><c>true</c> if the refund reversal was sent, <c>false</c> otherwise.</returns>
        ///<param name="amount">Amount.</param>
        ///<param name="currency">Currency.</param>
        ///<param name="originalTransactionId">Original transaction identifier.</param>
        ///<param name="device">Targeted Device.</param>
        public bool RefundReversal(System.Numerics.BigInteger amount, Currency currency, string originalTransactionId, Device device) {
            return RefundReversal(amount, currency, originalTransactionId, null, device);
        }

        ///<summary> Creates a new refund_reversal message</summary>
        ///<returns><c>true</c> if the refund reversal was sent, <c>false</c> otherwise.</returns>
        ///<param name="amount">Amount.</param>
        ///<param name="currency">Currency.</param>
        ///<param name="originalTransactionId">Original transaction identifier.</param>
        ///<param name="map">Additional parameters.</param>
        public bool RefundReversal(System.Numerics.BigInteger amount, Currency currency, string originalTransactionId, Dictionary<string, object> map) {
            return RefundReversal(amount, currency, originalTransactionId, map, connectionManager.GetDefaultDevice());
        }

        ///<summary> Creates a new refund_reversal message</summary>
        ///<returns><c>true</c> if the refund reversal was sent, <c>false</c> otherwise.</returns>
        ///<param name="amount">Amount.</param>
        ///<param name="currency">Currency.</param>
        ///<param name="originalTransactionId">Original transaction identifier.</param>
        ///<param name="map">Additional parameters.</param>
        ///<param name="device">Targeted Device.</param>
        public bool RefundReversal(System.Numerics.BigInteger amount, Currency currency, string originalTransactionId, Dictionary<string, object> map, Device device) {
            if (device == null) {
                Logger.Log(LogLevel.Info, "Unable to start transaction to a null device.");
                return false;
            }
            // Only a null transaction id is rejected; an empty string is sent. TipAdjustment, by
            // contrast, rejects empty ids.
            if (currency == Currency.Unknown || originalTransactionId == null) {
                Logger.Log(LogLevel.Debug, "Unable to start transaction. Please set a valid currency, amount or transactionId.");
                return false;
            }
            // The original transaction id is a third fixed key, so extra parameters must not reuse
            // any of the three names.
            Dictionary<string, object> refundMap = new Dictionary<string, object> {
                {ParsingRules.Name(ParsingRule.TRANS_AMOUNT), amount.ToString()},
                {ParsingRules.Name(ParsingRule.CURRENCY_CODE), Currencies.GetSendableCurrencyCode(currency)},
                {ParsingRules.Name(ParsingRule.ORIG_TRANS_ID), originalTransactionId}
            };
            if (map != null) {
                foreach (KeyValuePair<string, object> item in map) {
                    refundMap.Add(item.Key, item.Value);
                }
            }
            return connectionManager.SendToDevice(device, Code.RefundReversalRequest, refundMap);
        }

        ///<summary> Creates a new sale_reversal message</summary>
        ///<returns><c>true</c> if the sale reversal was sent, <c>false</c> otherwise.</returns>
        ///<param name="amount">Amount.</param>
        ///<param name="currency">Currency.</param>
        ///<param name="originalTransactionId">Original transaction identifier.</param>
        public bool SaleReversal(System.Numerics.BigInteger amount, Currency currency, string originalTransactionId) {
            // The cast picks the Dictionary overload; an uncast null would not compile.
            return SaleReversal(amount, currency, originalTransactionId, (Dictionary<string, object>)null);
        }

        ///<summary> Creates a new sale_reversal message</summary>
        ///<returns><c>true</c> if the sale reversal was sent, <c>false</c> otherwise.</returns>
        ///<param name="amount">Amount.</param>
        ///<param name="currency">Currency.</param>
        ///<param name="originalTransactionId">Original transaction identifier.</param>
        ///<param name="device">Targeted Device.</param>
        public bool SaleReversal(System.Numerics.BigInteger amount, Currency currency, string originalTransactionId, Device device) {
            return SaleReversal(amount, currency, originalTransactionId, null, device);
        }

        /// <summary>Creates a new sale_reversal message</summary>
        ///<returns><c>true</c> if the sale reversal was sent, <c>false</c> otherwise.</returns>
        ///<param name="amount">Amount.</param>
        ///<param name="currency">Currency.</param>
        ///<param name="originalTransactionId">Original transaction identifier.</param>
        ///<param name="map">Additional parameters.</param>
        public bool SaleReversal(System.Numerics.BigInteger amount, Currency currency, string originalTransactionId, Dictionary<string, object> map) {
            return SaleReversal(amount, currency, originalTransactionId, map, connectionManager.GetDefaultDevice());
        }

        /// <summary> Creates a new sale_reversal message</summary>
        ///<returns><c>true</c> if the sale reversal was sent, <c>false</c> otherwise.</returns>
        ///<param name="amount">Amount.</param>
        ///<param name="currency">Currency.</param>
        ///<param name="originalTransactionId">Original transaction identifier.</param>
        ///<param name="map">Additional parameters.</param>
        ///<param name="device">Targeted device.</param>
        public bool SaleReversal(System.Numerics.BigInteger amount, Currency currency, string originalTransactionId, Dictionary<string, object> map, Device device) {
            if (device == null) {
                Logger.Log(LogLevel.Info, "Unable to start transaction to a null device.");
                return false;
            }
            // Same rule as RefundReversal: a null id is rejected, an empty id is allowed.
            if (currency == Currency.Unknown || originalTransactionId == null) {
                Logger.Log(LogLevel.Debug, "Unable to start transaction. Please set a valid currency, amount or transactionId.");
                return false;
            }
            Dictionary<string, object> saleReversalMap = new Dictionary<string, object> {
                {ParsingRules.Name(ParsingRule.TRANS_AMOUNT), amount.ToString()},
                {ParsingRules.Name(ParsingRule.CURRENCY_CODE), Currencies.GetSendableCurrencyCode(currency)},
                {ParsingRules.Name(ParsingRule.ORIG_TRANS_ID), originalTransactionId}
            };
            // A duplicate of any of the three fixed keys makes Add throw ArgumentException.
            if (map != null) {
                foreach (KeyValuePair<string, object> item in map) {
                    saleReversalMap.Add(item.Key, item.Value);
                }
            }
            return connectionManager.SendToDevice(device, Code.SaleReversalRequest, saleReversalMap);
        }

        /// <summary> Makes a tip_adjust request. Must be implemented as a second 
        /// transaction via the gateway (will not work on a device)
        /// Be sure to check the status code for information about the tipAdjustement transaction submission
        /// [see more @ {@link FinancialStatus}]
        /// 
        /// Not available on mobile due to being sent to the Gateway.
        /// </summary>
        /// <returns>If the message was successfully sent, <c>false</c> otherwise</returns>
        /// <param name="tipAmount">the amount of tip addition in base units</param>
        /// <param name="originalTransactionId">the original transaction identifier to make the calculation from</param>
        public System.Threading.Tasks.Task<FinancialStatus> TipAdjustment(System.Numerics.BigInteger tipAmount, string originalTransactionId) {
            // The returned task is always already completed. The gateway call below runs on the
            // calling thread before the task is handed back, so awaiting it does not move that
            // work elsewhere.
            System.Threading.Tasks.TaskCompletionSource<FinancialStatus> tcs = new System.Threading.Tasks.TaskCompletionSource<FinancialStatus>();
            // Checks run in order: transaction id, negative tip, shared secret. Each failure
            // completes the task with FAILED rather than throwing. A tip of zero passes.
            if (string.IsNullOrEmpty(originalTransactionId)) {
                Logger.Log(LogLevel.Info, "Invalid originalTransactionId");
                tcs.TrySetResult(FinancialStatus.FAILED);
            } else if (tipAmount < 0) {
                Logger.Log(LogLevel.Info, "Negative tips not accepted");
                tcs.TrySetResult(FinancialStatus.FAILED);
            } else if (string.IsNullOrEmpty(connectionManager.GlobalSharedSecret)) {
                Logger.Log(LogLevel.Info, "Shared secret not set, use SetGlobalSharedSecret");
                tcs.TrySetResult(FinancialStatus.FAILED);
            } else {
                // Any exception from this call propagates out of TipAdjustment itself instead of
                // faulting the task.
                FinancialStatus status = RemoteHostOperations.SendTipAdjustmentRequest(tipAmount, originalTransactionId, connectionManager.GlobalSharedSecret);
                tcs.TrySetResult(status);
            }
            return tcs.Task;
        }

        /// <summary> Send the signatures status. Use after verifying the signature. 
        /// </summary>
        /// <param name="accepted"> if the signature was approved</param>
        public bool SignatureResult(bool accepted) {
            return SignatureResult(accepted, connectionManager.GetDefaultDevice());
        }

        /// <summary> Send the signatures status. Use after verifying the signature. 
        /// </summary>
        /// <returns><c>true</c> if the command was sent correctly, <c>false</c> otherwise</returns>
        /// <param name="accepted">if the signature was approved </param>
        /// <param name="device">Device expecting the result</param>
        public bool SignatureResult(bool accepted, Device device) {
            if (device == null) {
                Logger.Log(LogLevel.Info, "Unable to send signature result to a null device.");
                return false;
            }
            // Only the accepted flag is sent, as the reply to the device's signature request.
            return connectionManager.SendToDevice(device, Code.SignatureRequiredResponse, Util.SimpleDataMap(accepted));
        }

        internal bool IsDebug {
            get {
                // This is always false.
                return false;
            }
        }

        //STATIC BLOCK
        public static HapiManager HapiManager = new HapiManager();
    }
}
