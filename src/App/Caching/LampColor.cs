/*
 * Four lamp colors numbered 0 to 3, and a default-initialized value is ChuaDm1.
 */
namespace App.Caching
{
    internal enum LampColor
    {
        ChuaDm1 = 0,
        Do = 1,
        Vang = 2,
        Xanh = 3
    }
}
