/*
 * Four severities numbered 0 to 3, and a default-initialized value is Thuong.
 */
namespace App.Caching
{
    internal enum Severity
    {
        Thuong = 0,
        Vang = 1,
        Do = 2,
        Diem = 3
    }
}
