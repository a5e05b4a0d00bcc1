/*
 * Stores the receiver into the referenced variable and returns that variable's previous value, as
 * one exchange.
 */
namespace Briderix.Snmp.Samples
{
    static class ObjectExtensions
    {
        public static T Swap<T>(this T sender, ref T target)
        {
            T returnVal = target;
            target = sender;
            return returnVal;
        }
    }
}
