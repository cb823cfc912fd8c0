/*
 * Holds, as static read-only strings, the error domain that the Amazon Drive classes use in their
 * FErrors, and the client id and secret.
 */
namespace Selrinor
{
    public class AmazonDriveConstants
    {
        public static string ErrorDomain
        {
            get
            {
                return "AmazonDriveErrorDomain";
            }
        }
        public static string ClientId
        {
            get
            {
                return "YOUR_AMAZON_CLIENT_ID";
            }
        }
        public static string ClientSecret
        {
            get
            {
                return "YOUR_AMAZON_CLIENT_SECRET";
            }
        }
    }
}
