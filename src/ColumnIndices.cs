/*
 * Column positions in the device lists, as the designer orders their columns. lv_all has an
 * extra device-type column in front of the name, so its columns sit one further right; lv_igs has
 * no name column, so its columns sit one further left.
 */
namespace ZenroTix
{
    /// <summary>
    /// The columns that the update reads: firmware status (ESW), IP and MAC.
    /// </summary>
    public enum UpdateColumnIndices
    {
        ESWColumnOffset = 6,
        ESWColumnOffsetInAllDeviceListview = 7,
        ESWColumnOffsetInIGSDeviceListview = 5,
        DevIPColumnOffset = 3,
        DevIPColumnOffsetInAllDeviceListview = 4,
        DevIPColumnOffsetIGSDeviceListview = 2,
        DevMACColumnOffset = 4,
        DevMACColumnOffsetInAllDeviceListview = 5,
        DevMACColumnOffsetIGSDeviceListview = 3
    }

    /// <summary>
    /// The columns that blink and restart read: IP and MAC, where the update reads them too.
    /// </summary>
    public enum BlinkColumnIndices
    {
        DevIPColumnOffset = UpdateColumnIndices.DevIPColumnOffset,
        DevIPColumnOffsetInAllDeviceListview = UpdateColumnIndices.DevIPColumnOffsetInAllDeviceListview,
        DevIPColumnOffsetIGSDeviceListview = UpdateColumnIndices.DevIPColumnOffsetIGSDeviceListview,
        DevMACColumnOffset = UpdateColumnIndices.DevMACColumnOffset,
        DevMACColumnOffsetInAllDeviceListview = UpdateColumnIndices.DevMACColumnOffsetInAllDeviceListview,
        DevMACColumnOffsetIGSDeviceListview = UpdateColumnIndices.DevMACColumnOffsetIGSDeviceListview
    }

    /// <summary>
    /// Languages of the Common tab, valued as culture LCIDs.
    /// </summary>
    public enum Language
    {
        German = 1031
    }
}
