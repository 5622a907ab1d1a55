/*
 * Maps device parameters to key strings; the three timeouts all share "value", so a key is not
 * unique.
 */
namespace com.calranix.api
{
    public enum DeviceParameter
    {
        [DeviceParameterAttr("name")]
        BluetoothName,
        [DeviceParameterAttr("pass")]
        BluetoothPass,
        [DeviceParameterAttr("value")]
        SystemTimeout,
        [DeviceParameterAttr("value")]
        ScreenTimeout,
        [DeviceParameterAttr("value")]
        SignatureTimeout
    }
}
