/*
 * Numeric log levels; AgentSocketLogLevelDidChange casts the agent's integer straight to this
 * type.
 */
namespace Selrinor {
	public enum HSLogLevel : int {
		NONE = 0,
		ERROR = 1,
		WARN = 2,
		INFO = 3,
		DEBUG = 5
	}
}
