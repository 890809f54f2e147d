/*
 * Four task states numbered 0 to 3, and a default-initialized value is ChuaToi.
 */
namespace Alerts
{
    internal enum TaskStatus
    {
        ChuaToi = 0,
        DangLam = 1,
        Dat = 2,
        BoQua = 3
    }
}
