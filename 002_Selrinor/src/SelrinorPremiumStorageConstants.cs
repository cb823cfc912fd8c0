/*
 * Gives the error-domain name for premium storage errors.
 */
namespace Selrinor {
    public static class SelrinorPremiumStorageConstants {
        public static string ErrorDomain {
            get { return "SelrinorPremiumStorageErrorDomain"; }
        }
    }
}
