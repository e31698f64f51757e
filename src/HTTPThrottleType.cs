/*
 * Lists the HTTP throttle modes, with None as the default zero value.
 */
namespace Selrinor
{
    public enum HTTPThrottleType
    {
        None = 0,
        Fixed = 2
    }
}
