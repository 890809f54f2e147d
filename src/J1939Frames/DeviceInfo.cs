/*
 * Holds the details for one connected device: vendor record, API client, client and device
 * identifiers, names, and a channel count that starts at 1.
 */
using Avalonia.Controls;

namespace J1939Frames;

internal class DeviceInfo
{
    public Alerts.VendorRecord Vendor;
    public Alerts.ApiClient Api;
    public short ClientId;
    public string DeviceName = Resources.StringTable.GetString9();
    public int DeviceId;
    public string ProtocolUsed = Resources.StringTable.GetString9();
    public int SoKenhJ1939 = 1;
}
