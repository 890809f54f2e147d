/*
 * Exposes one read-only double, Ratio, which cannot be set through this interface.
 */
namespace App.Caching
{
    internal interface IGradeInfo
    {
        double Ratio { get; }
    }
}
