namespace Selrinor {
    /// <summary>
    /// Checks of the format-5 edition's own settings, used when importing them.
    /// </summary>
    public static class Arq5 {
        /// <summary>
        /// True when the format-5 licence (key, user, product code from its app_config.plist)
        /// carries a valid signature; the signature check is ArqLicense's.
        /// </summary>
        public static bool CommitAll(string theLicenseKey, string theLicenseUser, string theProductCode) {
            return ArqLicense.VerifyLegacyLicense(theProductCode, theLicenseUser, theLicenseKey);
        }
    }
}
