namespace com.calranix.api {
    /// <summary> This class exists to allow application classes to use test doubles. Should only be
    /// used by unit tests.</summary>
    internal class InternetConnectionProvider : InternetConnectionCreator {

        public InternetConnection GetInternetConnection(Device device) {
            // Each call returns a new BureauConnection.
            return new BureauConnection(device);
        }
    }
}
