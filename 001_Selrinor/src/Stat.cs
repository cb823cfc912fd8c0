/*
 * Describes one directory entry; name, length and the directory flag take no error, while the
 * attribute and timestamp queries take a ref FError and return nullable results.
 */
using System;

namespace Selrinor {
	public interface Stat {
		string Name();
		UInt64 Length();
		bool IsDirectory();
		Nullable<bool> IsReparsePoint(ref FError error);
		Nullable<bool> IsDataless(ref FError error);
		Nullable<DateTime> LastWriteTimeUtc(ref FError error);
		Nullable<DateTime> CreationTimeUtc(ref FError error);
	}
	
	internal static class StatConstants {
		internal const uint FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x400000;
	}
}
