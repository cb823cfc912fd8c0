/*
 * HTTP throttling modes with explicit values: None is 0 and Fixed is 2.
 */
namespace Selrinor
{
    public enum HTTPThrottleType
    {
        None = 0,
        Fixed = 2
    }
}
