/*
 * Error severity levels of an activity, from Unclassified 0 to High 4.
 */
namespace Selrinor {
    public enum ActivityErrorSeverity : int {
        Unclassified = 0,
        Filtered = 1,
        Retried = 2,
        Moderate = 3,
        High = 4
    }
}
