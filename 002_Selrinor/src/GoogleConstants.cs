/*
 * Holds the OAuth client identifiers and scope strings for Google Drive and Google Cloud Storage
 * as static read-only properties. The Drive identifier properties return encoded strings, which
 * GoogleDriveRequest passes through Strings.ArqDecodedString before sending them. The scope
 * properties return plain text.
 */
namespace Selrinor {
	public class GoogleConstants {
        public static string GoogleDriveClientId {
            get {
                return "111018111416111913101619180d4949541043131852551544501341541114115452544e4944434d4a144b564c520e415050530e474f4f474c4555534552434f4e54454e540e434f4d";
            }
        }
        public static string GoogleDriveClientIdWebJuly2024 {
            get {
                return "111018111416111913101619180d4b4f1419414e4655414b111411484216414418554f1316124e434d504c5452410e415050530e474f4f474c4555534552434f4e54454e540e434f4d";
            }
        }
        public static string GoogleCloudStorageClientId {
            get {
                return "19151411131615151017120d1310514f1954171243414e145056511851164d4815191541174c1851185510530e415050530e474f4f474c4555534552434f4e54454e540e434f4d";
            }
        }
		/// <summary>
		/// The four scopes are joined with single spaces, because OAuth expects a space-delimited
		/// scope list; the last one has no trailing space.
		/// </summary>
		public static string GoogleDriveOAuthScope {
			get {
				return "https://www.googleapis.com/auth/userinfo.email "
					 + "https://www.googleapis.com/auth/drive.file "
					 + "https://www.googleapis.com/auth/drive.appdata "
					 + "https://www.googleapis.com/auth/drive.appfolder"
					;
			}
		}
		public static string GoogleCloudStorageOAuthScope {
			get {
				return GoogleCloudStorageConstants.OAuthScope;
			}
		}
	}
}
