/*
 * Numeric HTTP throttle modes, None (0) or Fixed (2).
 */
namespace Selrinor {
	public enum HTTPThrottleType : int {
		None = 0,
		Fixed = 2
	}
}
