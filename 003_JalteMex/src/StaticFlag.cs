/*
 * Holds one assembly-wide boolean, false until some code sets it.
 */
#pragma warning disable format
internal class StaticFlag
{
    internal static bool Value;
}
#pragma warning restore format
