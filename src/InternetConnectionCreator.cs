/*
 * Factory contract that returns an InternetConnection for a given Device.
 */
namespace com.calranix.api
{
    internal interface InternetConnectionCreator
    {
        InternetConnection GetInternetConnection(Device device);
    }
}
