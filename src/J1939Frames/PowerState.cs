/*
 * Three power states numbered 0 to 2, and a default-initialized value is ChuaXacDinh.
 */
namespace J1939Frames
{
    internal enum PowerState
    {
        ChuaXacDinh = 0,
        DangNo = 1,
        DaTat = 2
    }
}
