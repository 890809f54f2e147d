/*
 * Keeps one signal's readings in a fixed ring and turns a copy of them into plot data. Add stores
 * readings that pass the optional source check and overwrites the oldest once 12,288 are held.
 * Snapshot copies them oldest-first into a SeriesSlice, whose Build clips them to a time window
 * and groups them by 300 time columns into BandPoint marks.
 */
using System;
namespace Dashboard;
internal readonly record struct SamplePoint(double Time,double? Value,long Ordinal)
{
    /// <summary>
    /// NaN and infinities become null, so Build treats them as gaps.
    /// </summary>
    public static double? FiniteValueOf(J1939Frames.SignalReading s)
    { var value = s.Value; return value is { } finite && double.IsFinite(finite) ? finite : null; }
}
internal sealed class SeriesBuffer
{
    internal const int Capacity=12_288;
    readonly SamplePoint[] _points=new SamplePoint[Capacity];
    /// <summary>
    /// _first is the ring index of the oldest point and _count the number held; _received counts
    /// every accepted reading, including overwritten ones.
    /// </summary>
    int _first,_count; long _received; bool _outOfOrder;
    public J1939Frames.SignalReading Seed{get;} public J1939Frames.SignalReading Latest{get;private set;}
    public double FreshMs{get;} readonly Func<J1939Frames.SignalReading,bool>? _sourceEvidence;
    public SeriesBuffer(J1939Frames.SignalReading seed,double? freshMs=null,Func<J1939Frames.SignalReading,bool>? sourceEvidence=null)
    {
        Seed=seed;
        FreshMs=freshMs??SignalFilter.GetWeight(new(seed));
        _sourceEvidence=sourceEvidence;
        Reset();
        Add(seed);
    }
    public void Reset()
    {
        _first=_count=0;_received=0;_outOfOrder=false;
        Latest=new(Seed.Nguon,Seed.Pgn,Seed.SignalNumber,Seed.SignalName,Seed.Unit,double.PositiveInfinity,null);
    }
    public void Add(J1939Frames.SignalReading frame)
    {
        if(_sourceEvidence is not null&&!_sourceEvidence(frame))return;
        // An older timestamp leaves Latest alone but sets a flag, so Build sorts the points before
        // scanning them.
        if(_received==0||frame.ThoiDiemMs>=Latest.ThoiDiemMs)Latest=frame;else _outOfOrder=true;
        _points[(_first+_count)%Capacity]=new(frame.ThoiDiemMs,SamplePoint.FiniteValueOf(frame),_received++);
        // When the ring is full, the write above landed on the oldest slot, so the start advances:
        // with _first 0 and _count 12,288, the point goes to index 0 and _first becomes 1.
        if(_count<Capacity)_count++;else _first=(_first+1)%Capacity;
    }
    public SeriesSlice Snapshot()
    {
        var points=new SamplePoint[_count];
        var head=Math.Min(_count,Capacity-_first);
        Array.Copy(_points,_first,points,0,head);
        Array.Copy(_points,0,points,head,_count-head);
        return new(Seed,Latest,points,FreshMs,_outOfOrder,_received>Capacity);
    }
}
internal readonly record struct SeriesSlice(J1939Frames.SignalReading Seed,J1939Frames.SignalReading Latest,SamplePoint[] Points,double FreshMs,bool OutOfOrder,bool ReachedCapacity)
{
    internal SeriesSnapshot Build(double start,double end)
    {
        var signal=new App.Caching.SignalReference(Seed);
        if(OutOfOrder)Array.Sort(Points,static (x,y)=>x.Time!=y.Time?x.Time.CompareTo(y.Time):x.Ordinal.CompareTo(y.Ordinal));
        double scanMin=double.PositiveInfinity,scanMax=double.NegativeInfinity;
        var marks=new System.Collections.Generic.List<BandPoint>();var path=new ExtremaTracker();
        int currentX=-1;double? prev=null;bool gap=true;
        foreach(var point in Points)
        {
            if(point.Time<start)continue;
            if(point.Time>end)break;
            if(point.Value is not {} value){path.Flush(marks);gap=true;prev=null;continue;}
            scanMin=Math.Min(scanMin,value);scanMax=Math.Max(scanMax,value);
            // Maps time to a column from 0 to 299, and a window shorter than 1 is stretched to 1;
            // with start 0, end 1000 and time 500, x is 150.
            var x=Math.Min(299,(int)((point.Time-start)*300d/Math.Max(1d,end-start)));
            var tooOld=prev!=null&&point.Time-prev.Value>FreshMs;
            if(tooOld||x!=currentX)path.Flush(marks);
            path.Add(point,gap||tooOld);
            currentX=x;prev=point.Time;gap=false;
        }
        path.Flush(marks);
        // The last flag says readings were dropped and the oldest kept point lies after start, so
        // the window's beginning is incomplete.
        return new(signal,Seed,Latest,scanMin<=scanMax?scanMin:null,scanMin<=scanMax?scanMax:null,
            marks,FreshMs,ReachedCapacity&&Points[0].Time>start);
    }
}
internal readonly record struct BandPoint(double Time,double Value,bool BreakBefore);
