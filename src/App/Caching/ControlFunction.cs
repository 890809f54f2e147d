/*
 * Two values, 0 and 1; SystemGroup gives the same names 3 and 4, so a numeric cast between them
 * changes meaning.
 */
namespace App.Caching
{
    internal enum ControlFunction
    {
        CabPower = 0,
        BrakeCruisePto = 1
    }
}
