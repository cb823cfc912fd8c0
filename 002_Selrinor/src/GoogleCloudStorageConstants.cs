namespace Selrinor
{
    /*!
	@brief Constants used when interacting with Google Cloud Storage.

	See https://developers.google.com/storage/docs/developer-guide
	 */
    public class GoogleCloudStorageConstants
    {
        /// <summary>
        /// The scope string is space-separated, covering full control of storage plus reading the
        /// account's email address.
        /// </summary>
        public static string OAuthScope { get { return "https://www.googleapis.com/auth/devstorage.full_control https://www.googleapis.com/auth/userinfo.email"; } }
        public static string ErrorDomain { get { return "GoogleCloudStorageErrorDomain"; } }
    }
}
