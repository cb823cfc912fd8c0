/*
 * Exposes one fixed error-domain string through a static getter-only property.
 */
namespace Selrinor
{
	public class SMBVolumeConstants
	{
		public static string ErrorDomain {
			get {
				return "SMBVolume";
			}
		}
	}
}
