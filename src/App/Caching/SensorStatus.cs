/*
 * Four sensor states numbered 0 to 3, and a default-initialized value is ChuaXacDinh.
 */
namespace App.Caching
{
    internal enum SensorStatus
    {
        ChuaXacDinh = 0,
        KhacCauHinh = 1,
        NhieuKenh = 2,
        ThiDiemOffline = 3
    }
}
