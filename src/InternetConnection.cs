/*
 * Base for connections opened in manual mode. Queuing through Enqueue is refused, and the
 * status-change, connect and disconnect hooks do nothing. Subclasses supply only the read and
 * write timeout setters.
 */
using System.Collections.Generic;

namespace com.calranix.api {
    internal abstract class InternetConnection : Connection {
        private bool disposed = false;

        protected InternetConnection(Device device) : base(device, Mode.Manual) {
        }

        public abstract void SetReadTimeout(int timeout);

        public abstract void SetWriteTimeout(int timeout);

        protected sealed override void ConnectionStatusChanged(ConnectionStatus newStatus) { }

        /// <summary>
        /// Sealed, so no subclass can turn queuing back on, and every code and map gets false.
        /// </summary>
        public sealed override bool Enqueue(Code code, Dictionary<string, object> map) {
            return false;
        }

        public override void OnConnect() { }

        public override void OnDisconnect() { }

        protected override void Dispose(bool disposing) {
            if (!this.disposed) {
                this.disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
