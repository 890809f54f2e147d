/*
 * Eleven warning types numbered 0 through 10 in declaration order, and a default-initialized value
 * is PhanhTay.
 */
namespace Alerts
{
    internal enum WarningType
    {
        PhanhTay = 0,
        KiemTraMay = 1,
        DungMay = 2,
        CanhBao = 3,
        BaoVe = 4,
        Abs = 5,
        TaiSinh = 6,
        Hest = 7,
        Def = 8,
        Derate = 9,
        KhiNen = 10
    }
}
