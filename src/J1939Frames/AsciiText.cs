namespace J1939Frames;

internal static class AsciiText
{
    /// <summary>ASCII text of a byte slice, cut at the first NUL.</summary>
    internal static string Read(byte[] data, int offset, int length)
    {
        string text = System.Text.Encoding.ASCII.GetString(data, offset, length);
        int end = text.IndexOf('\0');
        return end < 0 ? text : text.Substring(0, end);
    }
}
