/*
 * Five availability states numbered 0 to 4, and a default-initialized value is ChuaBiet.
 */
namespace App.Caching
{
    internal enum DataAvailability
    {
        ChuaBiet = 0,
        ChuaCoDuLieu = 1,
        TuChoi = 2,
        KhongHoTro = 3,
        Ban = 4
    }
}
