/*
 * Turns wrapping 32-bit raw timestamps into elapsed seconds by counting wraps across calls, so
 * calls must come in time order.
 */
using Avalonia.Controls;

namespace J1939Frames;

internal class TimestampRollover
{
    private long _truoc = -1;
    private long _vong;

    public long SoLanTran => _vong;

    public double ToElapsedSeconds(uint rawTimestamp, int resolutionMs)
    {
        var value = (long)rawTimestamp;
        // Only a drop larger than 2^31 counts as a wrap: 4294967000 then 100 at 1 ms gives
        // 4294967.396 s.
        if (_truoc >= 0 && value < _truoc && _truoc - value > 2147483648L)
            _vong++;
        _truoc = value;
        return (value + _vong * 4294967296d) * (resolutionMs / 1000d);
    }
}
