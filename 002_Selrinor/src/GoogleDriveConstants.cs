/*
 * Supplies the fixed error domain string attached to GoogleDrive errors.
 */
namespace Selrinor
{
    public class GoogleDriveConstants
    {
        public static string ErrorDomain {
            get {
                return "GoogleDriveErrorDomain";
            }
        }
        
        public GoogleDriveConstants()
        {
        }
    }
}
