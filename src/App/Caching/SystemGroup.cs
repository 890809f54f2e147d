/*
 * Six system groups numbered 0 to 5, and a default-initialized value is All.
 */
namespace App.Caching
{
    internal enum SystemGroup
    {
        All = 0,
        Engine = 1,
        Aftertreatment = 2,
        CabPower = 3,
        BrakeCruisePto = 4,
        DpfRegeneration = 5
    }
}
