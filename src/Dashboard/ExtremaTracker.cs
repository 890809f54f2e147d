/*
 * Collects the samples of one span, keeping the first, last, lowest and highest, and Flush writes
 * up to four BandPoints, then clears the tracker for the next span. Only the first point carries
 * the span's gap flag. Samples that are the same point by Ordinal are written once, so a span of
 * one sample gives a single point.
 */
namespace Dashboard;

struct ExtremaTracker
{
    SamplePoint _first;
    SamplePoint _last;
    SamplePoint _min, _max;
    bool _has, _break;

    public void Add(SamplePoint s, bool gap)
    {
        if (!_has) { _first = _min = _max = s; _break = gap; _has = true; }
        else
        {
            if (s.Value < _min.Value) _min = s;
            if (s.Value > _max.Value) _max = s;
        }
        _last = s;
    }

    public void Flush(System.Collections.Generic.List<BandPoint> dest)
    {
        if (!_has) return;
        Append(dest, _first, _break);
        var lo = _min; var hi = _max;
        // Puts the two extremes in time order, using Ordinal to break ties, so that first, low,
        // high and last come out in sequence. For example, a max at t=3 and a min at t=7 are
        // swapped and the max is written first.
        if (lo.Time > hi.Time || (lo.Time == hi.Time && lo.Ordinal > hi.Ordinal)) { var t = lo; lo = hi; hi = t; }
        if (lo.Ordinal != _first.Ordinal && lo.Ordinal != _last.Ordinal) Append(dest, lo, false);
        if (hi.Ordinal != lo.Ordinal && hi.Ordinal != _first.Ordinal && hi.Ordinal != _last.Ordinal) Append(dest, hi, false);
        if (_last.Ordinal != _first.Ordinal) Append(dest, _last, false);
        _has = false;
    }

    static void Append(System.Collections.Generic.List<BandPoint> dest, SamplePoint s, bool gap) =>
        dest.Add(new BandPoint(s.Time, s.Value.Value, gap));
}
