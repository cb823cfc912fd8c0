/*
 * Manages an empty marker file in the application support folder: Create writes it atomically with
 * zero bytes, Exists checks for it, and Delete removes it, returning true when it was already
 * absent.
 */
namespace Selrinor {
	public class StartArqFlag {
		public static bool Create(ref FError error) {
			string startArqFlagPath = Path;
			string dirPath = ArqMonitorConstants.Shared.ApplicationSupportDir;
			return FileManager.SharedFileManager.WriteDataAtomicallyToFile(dirPath, new byte[0], "start arq flag", startArqFlagPath, ref error);
		}
		public static bool Exists() {
			return FileManager.SharedFileManager.ItemExistsAtPath(Path);
		}
		public static bool Delete(ref FError error) {
			string dstPath = Path;
			if (FileManager.SharedFileManager.ItemExistsAtPath(dstPath) && !FileManager.SharedFileManager.RemoveItemAtPath(dstPath, ref error)) {
				return false;
			}
			return true;
		}
		private static string Path {
			get {
				return ArqMonitorConstants.Shared.ApplicationSupportDir + "/startArq.flag";
			}
		}
	}
}
