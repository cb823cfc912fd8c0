/*
 * Stores, fetches and deletes password data keyed by a label and account pair, with failures
 * reported through ref FError.
 */
namespace Selrinor {
	public interface Keychain {
		string GetErrorDomain();
		KeychainItem GetExistingItemWithLabelAndAccount(string theLabel, string theAccount, ref FError error);
		KeychainItem CreateOrUpdateItem(string theLabel, string theAccount, byte[] thePasswordData, ref FError error);
		bool DestroyItemWithLabelAndAccount(string theLabel, string theAccount, ref FError error);
	}
}
