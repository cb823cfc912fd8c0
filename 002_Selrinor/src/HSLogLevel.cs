/*
 * Log severity levels ranked by value, from NONE at 0 to DEBUG at 5.
 */
namespace Selrinor
{
    public enum HSLogLevel
    {
        NONE = 0,
        ERROR,
        WARN,
        INFO,
        DEBUG = 5
    }
}
