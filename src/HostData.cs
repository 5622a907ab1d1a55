namespace com.calranix.api {
    /// <summary> Wrapper for data sent from PED to the remote mock host [used solely for testing
    /// purpose]</summary>
    internal sealed class HostData {
        public int Timeout { get; private set; }
        public byte[] Data { get; private set; }

        /// <summary>
        /// The array reference is stored as given, not copied.
        /// </summary>
        public HostData(int timeout, byte[] data) {
            this.Timeout = timeout;
            this.Data = data;
        }
    }
}
