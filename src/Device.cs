namespace com.calranix.api
{
    /// <summary>
    /// A card reader, or a host the reader asks to reach, and how to connect to it. Id is the
    /// address, which identifies the device.
    /// </summary>
    public class Device
    {
        public Device(string name, string address, string port, ConnectionMethod connectionMethod, int timeout)
        {
            Name = name;
            Address = address;
            Port = port;
            ConnectionMethod = connectionMethod;
            Timeout = timeout;
        }

        public string Id
        {
            get { return Address; }
        }

        public string Name { get; set; }
        public string Address { get; private set; }
        public string Port { get; private set; }
        public ConnectionMethod ConnectionMethod { get; private set; }
        public int Timeout { get; private set; }
        public string SharedSecret { get; set; }
    }
}
