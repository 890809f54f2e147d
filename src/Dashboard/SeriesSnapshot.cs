/*
 * Immutable record of one signal: seed and latest readings, range, band points, freshness and
 * partial flag.
 */
namespace Dashboard;

sealed record class SeriesSnapshot(
    App.Caching.SignalReference Key,
    J1939Frames.SignalReading Seed,
    J1939Frames.SignalReading Latest,
    double? Min,
    double? Max,
    System.Collections.Generic.List<BandPoint> Points,


    double FreshMs,
    bool Partial);
