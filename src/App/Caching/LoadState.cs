/*
 * Four load states numbered 0 to 3, and a default-initialized value is Khong.
 */
namespace App.Caching
{
    internal enum LoadState
    {
        Khong = 0,
        DangTai = 1,
        SanSang = 2,
        ChiBao = 3
    }
}
