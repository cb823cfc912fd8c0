/*
 * Holds the fixed values for Graph access: the error domain for MSGraph errors, the OAuth scopes
 * to request, and the application client id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor {
	internal class MSGraphConstants {
		public static string ErrorDomain {
			get { return "MSGraphErrorDomain"; }
		}
		public static string OAuthScope {
			get { return "Files.ReadWrite Files.ReadWrite.All User.Read offline_access"; }
		}
		public static string ClientId {
			get { return "15441846461812120d434217190d144218130d421413420d441010161516154618154142"; }
		}
	}
}
