/*
 * Tests whether a storage location can be reached without building a full backend. Secrets are
 * loaded first, and then the check depends on the provider type. Local folders are checked on disk
 * or by volume lookup, network folders by acquiring and releasing an SMB volume, and SFTP by
 * acquiring and releasing a server. The listed cloud providers are checked only by fetching a
 * fixed web page, so no provider endpoint is contacted.
 */
using System;
using log4net;
using System.Reflection;
using System.IO;
using Selrinor;

namespace Selrinor
{
    public class StorageLocationReachability
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Failed secret or network-volume lookups return false at once. The other checks set ret
        /// to false and fall through to the final return. Unlike Init, a failed location-password
        /// lookup fails here with no code -2 exception.
        /// </summary>
        public static bool IsStorageLocationReachable(StorageLocation theSL, ref FError error) {
            bool ret = true;
            // Used only by the internet check; its text is logged and replaced by a generic error.
            FError reachabilityError = null;
            string password = null;
            string privateKeyPassphrase = null;
            if (theSL.HasPassword) {
                Secret secret = Secret.ExistingPasswordForStorageLocationId(theSL.DbId.Value, ref error);
                if (secret == null) {
                    return false;
                }
                password = secret.StringValue;
            }
            if (theSL.HasPrivateKeyPassphrase) {
                Secret secret = Secret.ExistingPrivateKeyPassphraseForStorageLocationId(theSL.DbId.Value, ref error);
                if (secret == null) {
                    return false;
                }
                privateKeyPassphrase = secret.StringValue;
            }

            if (theSL.ProviderType.Equals(ProviderType.FOLDER)) {
                if (theSL.Path.StartsWith("//")) {
                    // Network volume. Expect the form "//networkVolumeName:/path", similar to DiskIdentifier's format.
                    // networkVolumeName can be an IP address or DNS name.
                    string[] parts = theSL.Path.Split(new char[] { ':' });
                    if (parts.Length != 2) {
                        error = new FError(GetErrorDomain(), -1, "unexpected UNC path " + theSL.Path);
                        ret = false;
                    } else {
                        string networkVolumeUNCPath = parts[0];
                        NetworkVolume networkVolume = NetworkVolume.ExistingWithUNCPath(networkVolumeUNCPath, ref error);
                        if (networkVolume == null) {
                            return false;
                        }
                        FError secretError = null;
                        Secret networkVolumePassword = Secret.ExistingPasswordForUNCPath(networkVolumeUNCPath, ref secretError);
                        // A missing volume password with code -2 is allowed; the volume is then
                        // acquired with a null password.
                        if (networkVolumePassword == null && secretError.Code != -2) {
                            error = secretError;
                            return false;
                        }
                        // Only the "smb" protocol is accepted; any other protocol fails before a
                        // connection is attempted.
                        if (!networkVolume.Protocol.Equals("smb")) {
                            error = new FError(GetErrorDomain(), -1, "unknown network volume protocol: " + networkVolume.Protocol);
                            return false;
                        }


                        string passwordString = networkVolumePassword != null ? networkVolumePassword.StringValue : null;
                        // The volume is acquired only to prove it connects, and is released right
                        // away.
                        UNCVolume volume = UNCVolumeFactory.Shared.AcquireUNCVolume(networkVolume.Protocol, networkVolumeUNCPath, networkVolume.Username, passwordString, ref error);
                        if (volume == null) {
                            ret = false;
                        } else {
                            UNCVolumeFactory.Shared.ReleaseVolume(volume);
                        }
                    }
                } else {
                    // A path without exactly one ':' must start with '/' and name an existing
                    // directory. A path with one ':' is read as identifier:path, and only the
                    // identifier's volume is looked up, with no fallback by path as Init has.
                    string[] parts = theSL.Path.Split(new char[] { ':' });
                    if (parts.Length != 2) {
                        if (!theSL.Path.StartsWith("/")) {
                            error = new FError(GetErrorDomain(), -1, "unexpected local-folder storage location path: " + theSL.Path);
                            ret = false;
                        } else {
                            bool isDir = false;
                            if (!FileManager.SharedFileManager.ItemExistsAtPath(theSL.Path, ref isDir)) {
                                error = new FError(GetErrorDomain(), -1, "storage location not found: " + theSL.Path);
                                ret = false;
                            } else if (!isDir) {
                                error = new FError(GetErrorDomain(), -1, "storage location not a folder: " + theSL.Path);
                                ret = false;
                            }
                        }
                    } else {
                        string diskIdentifier = parts[0];
                        Volume volume = null;
                        // Runs synchronously on the main queue; volume is read after ProcessSync
                        // returns.
                        DispatchQueue.GetMainQueue().ProcessSync(() => {
                            volume = VolumeManager.Shared.VolumeForDiskIdentifier(diskIdentifier);
                        });
                        if (volume == null) {
                            error = new FError(GetErrorDomain(), -1, "volume not found for storage location " + theSL.Name);
                            ret = false;
                        }
                    }
                }
            } else if (theSL.ProviderType.Equals(ProviderType.SFTP)) {
                // Same acquire-then-release probe as the network volume; a failed acquire leaves
                // its error in error.
                SFTPServer server = SFTPServerFactory.Shared.AcquireSFTPServer(theSL.Hostname, theSL.Port, theSL.Username, password, theSL.PrivateKeyPath, privateKeyPassphrase, ref error);
                if (server == null) {
                    ret = false;
                } else {
                    SFTPServerFactory.Shared.ReleaseSFTPServer(server);
                }
            } else if (theSL.ProviderType.Equals(ProviderType.S3) || theSL.ProviderType.Equals(ProviderType.WASABI) || theSL.ProviderType.Equals(ProviderType.FILEBASE) || theSL.ProviderType.Equals(ProviderType.MEGAS4) || theSL.ProviderType.Equals(ProviderType.STORJ) || theSL.ProviderType.Equals(ProviderType.S3_COMPATIBLE) || theSL.ProviderType.Equals(ProviderType.AMAZON_DRIVE) || theSL.ProviderType.Equals(ProviderType.B2) || theSL.ProviderType.Equals(ProviderType.DROPBOX) || theSL.ProviderType.Equals(ProviderType.ONE_DRIVE) || theSL.ProviderType.Equals(ProviderType.SHARE_POINT) || theSL.ProviderType.Equals(ProviderType.PCLOUD) || theSL.ProviderType.Equals(ProviderType.GOOGLE_DRIVE) || theSL.ProviderType.Equals(ProviderType.GOOGLE_CLOUD_STORAGE) || theSL.ProviderType.Equals(ProviderType.ARQ_PREMIUM)) {
                // Every provider in this list gets the same generic internet check.
                if (!InternetReachable(ref reachabilityError)) {
                    log.Debug("internet not reachable: " + reachabilityError.Description);
                    error = new FError(GetErrorDomain(), -1, "internet not reachable");
                    ret = false;
                }
            } else {
                // An unlisted provider type yields false without setting error.
                ret = false;
            }
            return ret;
        }

        #region internal

        private static string GetErrorDomain() {
            return "StorageLocationReachabilityErrorDomain";
        }

        /// <summary>
        /// The network counts as up only when three things hold: the request succeeds, the status
        /// is 200 through 299, and the body decoded as UTF-8 contains the exact
        /// "&lt;TITLE&gt;Success&lt;/TITLE&gt;" marker. For example, status 302 fails with "HTTP
        /// 302 error", and a 200 page without the marker fails as not connected.
        /// </summary>
        private static bool InternetReachable(ref FError error) {
            Uri url = new Uri("https://www.vendor.example/library/test/success.html");
            HTTPConnection http = new HTTPConnection(url, "GET");
            using (MemoryStream response = new MemoryStream()) {
                if (!http.ExecuteRequest(null, -1, -1, response, null, ref error)) {
                    return false;
                }
                if (http.ResponseCode < 200 || http.ResponseCode > 299) {
                    error = new FError(GetErrorDomain(), -1, "HTTP " + http.ResponseCode.ToString() + " error for " + url);
                    return false;
                }
                string responseString = null;
                try {
                    responseString = System.Text.Encoding.UTF8.GetString(response.ToArray());
                } catch (Exception e) {
                    log.Debug(e.ToString());
                    error = new FError(GetErrorDomain(), -1, e.Message);
                    return false;
                }
                if (!responseString.Contains("<TITLE>Success</TITLE>")) {
                    error = new FError(GetErrorDomain(), -1, "Not connected to the internet");
                    return false;
                }
            }
            return true;
        }
        #endregion
    }
}
