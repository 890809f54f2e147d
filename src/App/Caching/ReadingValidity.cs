/*
 * Four validity states numbered 0 to 3, and a default-initialized value is ChuaQuanSat.
 */
namespace App.Caching
{
    internal enum ReadingValidity
    {
        ChuaQuanSat = 0,
        CoMau = 1,
        Cu = 2,
        KhongHopLe = 3
    }
}
