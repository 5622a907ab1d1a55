/*
 * Internal device properties, each tagged with a string equal to its member name.
 */
namespace com.calranix.api
{
    internal enum DeviceProperty
    {
        [DevicePropertyAttr("Status")]
        Status,
        [DevicePropertyAttr("BluetoothName")]
        BluetoothName
    }
}
