/*
 * Numeric codes that tell a Mac computer (1) from a Windows one (2).
 */
namespace Selrinor {
	public enum ComputerOSType : int {
		kComputerOSTypeMac = 1,
		kComputerOSTypeWindows = 2
	}
}
