/*
 * Supplies the fixed error domain string that B2 and B2Bucket attach to the FErrors they create.
 */
namespace Selrinor {
	public class B2Constants {
		public static string ErrorDomain {
			get {
				return "B2ErrorDomain";
			}
		}
	}
}
