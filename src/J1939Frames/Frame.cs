/*
 * Carries one frame's fields as text and as integers, with a millisecond timestamp, a channel,
 * flags for whether the timestamp and channel are backed, and an offset, length and completion
 * flag.
 */
using Avalonia.Controls;

namespace J1939Frames;

internal class Frame
{
    public string GiaoThuc = Resources.StringTable.GetString9();
    public double ThoiDiemMs;
    public bool ThoiDiemCoBangChung = true;
    public string Id = Resources.StringTable.GetString9(), UuTien = Resources.StringTable.GetString9(), Byte7 = Resources.StringTable.GetString9(), Nguon = Resources.StringTable.GetString9(), Dich = Resources.StringTable.GetString9(), DuLieuHex = Resources.StringTable.GetString9();
    /// <summary>
    /// These stay at -1 until assigned, which is outside the non-negative range.
    /// </summary>
    public int ParameterGroupNumber = -1, SourceAddress = -1, DestinationAddress = -1, SoByte = 0;
    public int Kenh = 1;
    public bool KenhCoBangChung = true;
    public int Off, Len;
    public bool IsComplete;
}
