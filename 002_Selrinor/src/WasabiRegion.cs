using System;
using System.Text.RegularExpressions;

namespace Selrinor {
    /// <summary>
    /// A Wasabi region, recognised from its S3 endpoint: "s3.wasabisys.com" is us-east-1, and
    /// "s3.&lt;region&gt;.wasabisys.com" is that region.
    /// </summary>
    public class WasabiRegion {
        private static readonly Regex RegionalHostname = new Regex("^s3\\.([a-z0-9-]+)\\.wasabisys\\.com$", RegexOptions.IgnoreCase);

        public string RegionName { get; private set; }

        private WasabiRegion(string theRegionName) {
            RegionName = theRegionName;
        }

        /// <summary>
        /// Null when the endpoint is not a Wasabi S3 endpoint.
        /// </summary>
        public static WasabiRegion GetWasabiRegionWithS3Endpoint(Uri theEndpoint) {
            string host = theEndpoint.Host;
            if (host.Equals("s3.wasabisys.com", StringComparison.OrdinalIgnoreCase)) {
                return new WasabiRegion("us-east-1");
            }
            Match match = RegionalHostname.Match(host);
            if (match.Success) {
                return new WasabiRegion(match.Groups[1].Value.ToLowerInvariant());
            }
            return null;
        }
    }
}
