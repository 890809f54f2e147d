/*
 * Four freshness states numbered 0 to 3, and a default-initialized value is Tot.
 */
namespace J1939Frames
{
    internal enum DataFreshness
    {
        Tot = 0,
        Cu = 1,
        KhongHopLe = 2,
        HetHan = 3
    }
}
