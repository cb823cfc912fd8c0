/*
 * Supplies one fixed error-domain string through a static read-only property.
 */
namespace Selrinor
{
    public class SFTPServerConstants
    {
        public static string ErrorDomain
        {
            get
            {
                return @"SFTPServerErrorDomain";
            }
        }
    }
}
