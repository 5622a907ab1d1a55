using com.calranix.api;
using System;

namespace com.calranix.api {

    /// <summary> Factory for creating interfaces for the SDK.
    /// 
    /// There are two levels of SDK interfaces for the API:
    /// 1. Asynchronous Interface({@link #getAsyncInterface(Events.Required)}).
    /// </summary>
    public sealed class HapiFactory {

        /// <summary> Set up the API to communicate with a device.[1] - 
        /// {@link #getAsyncInterface(Events.Required)}</summary>
        /// <returns>The instance of the Asynchronous Interface, usually used to control 
        /// the Calranix device.</returns>
        /// <param name="required">
        /// An implementation of the interface {@code Events.Required}, this special 
        /// implementation is required in order to use the Asynchronous Interface and 
        /// utilize the API
        /// </param>
        public static Hapi GetAsyncInterface(Events.Required required) {
            // The process-wide singleton is used, so every Hapi built here shares one connection
            // manager.
            PcConnectionManager cm = PcConnectionManager.Instance;

            if (cm == null) {
                throw new ArgumentException("ConnectionManager cannot be null");
            }

            // Each call makes a new Hapi, which restarts hardware monitoring and re-points
            // HapiManager at the same manager.
            Hapi hapi = new Hapi(cm);
            // The registration result is ignored; the Hapi is returned even if the handler was not
            // added.
            hapi.AddRequiredEventHandler(required);
            return hapi;
        }
    }
}
