/*
 * Holds a fixed table of AWS regions, each built once as a static property with its S3 location
 * constraints, S3 hostname, display names, Glacier flag and six monthly per-GB storage prices. The
 * static lookups scan AllRegions in its listed order and return the first match or null: by exact
 * region name, by S3 hostname or https endpoint, by bucket location constraint, and by
 * availability-zone prefix. Instance members expose the stored values, map a storage-class string
 * to one of the prices, and build service endpoint URIs from the region name. No member changes a
 * region's fields after the private constructor runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Selrinor {
	public class AWSRegion {
		/// <summary>
		/// Used to report misses in DollarsPerGBForStorageClass, GetAWSRegionWithHostname and
		/// GetAWSRegionWithLocation.
		/// </summary>
		static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		
		/// <summary>
		/// The region code, such as "ap-northeast-2"; name lookups, hostname matching and the
		/// generated service endpoints are all built from it.
		/// </summary>
		private string regionName;
		/// <summary>
		/// Accepted bucket location strings; the first is the default constraint, and an empty
		/// array (as for us-east-1) makes DefaultS3LocationConstraint null.
		/// </summary>
		private string[] locationConstraints;
		/// <summary>
		/// Used as-is by GetS3EndpointWithSSL; GetAWSRegionWithHostname does not read it and
		/// instead rebuilds the dotted, dashed and dual-stack forms from the region name.
		/// </summary>
		private string s3Hostname;
		private string displayName;
		/// <summary>
		/// Short form of displayName, for example "Oregon" for "US West (Oregon)".
		/// </summary>
		private string shortDisplayName;
		/// <summary>
		/// Every region in this table passes true here.
		/// </summary>
		private bool supportsGlacier;
		/// <summary>
		/// The six price fields are dollars per GB per month, one per storage class, and are
		/// reached through their getters or DollarsPerGBForStorageClass.
		/// </summary>
		private double standardStorageDollarsPerGBMonth;
		private double standardIAStorageDollarsPerGBMonth;
		private double onezoneIAStorageDollarsPerGBMonth;
		private double glacierStorageDollarsPerGBMonth;
		private double glacierIRStorageDollarsPerGBMonth;
		private double deepArchiveStorageDollarsPerGBMonth;
		
		/// <summary>
		/// us-east-1 is the only region with no location constraints and with a hostname that lacks
		/// the region name, so GetAWSRegionWithLocation maps an empty location to it and
		/// GetAWSRegionWithHostname special-cases s3.amazonaws.com for it.
		/// </summary>
		public static AWSRegion USEast1 {
			get;
		} = new AWSRegion("us-east-1",
			new string[] {},
			"s3.amazonaws.com",
			"US East (Northern Virginia)",
			"Virginia",
			true,
			0.023,
			0.0125,
			0.01,
			0.0036,
			0.004,
			0.00099);
		public static AWSRegion USEast2 {
			get;
		} = new AWSRegion("us-east-2",
			new string[] { "us-east-2" },
			"s3-us-east-2.amazonaws.com",
			"US East (Ohio)",
			"Ohio",
			true,
			0.023,
			0.0125,
			0.01,
			0.0036,
			0.004,
			0.00099);
		/// <summary>
		/// Example: DollarsPerGBForStorageClass("STANDARD_IA") on this region returns 0.019, the
		/// second price argument, and "DEEP_ARCHIVE" returns 0.002, the last.
		/// </summary>
		public static AWSRegion USWest1 {
			get;
		} = new AWSRegion("us-west-1",
			new string[] { "us-west-1" },
			"s3-us-west-1.amazonaws.com",
			"US West (Northern California)",
			"California",
			true,
			0.026,
			0.019,
			0.0152,
			0.0045,
			0.005,
			0.002);
		public static AWSRegion USWest2 {
			get;
		} = new AWSRegion("us-west-2",
			new string[] { "us-west-2" },
			"s3-us-west-2.amazonaws.com",
			"US West (Oregon)",
			"Oregon",
			true,
			0.023,
			0.0125,
			0.01,
			0.0036,
			0.004,
			0.00099);
		public static AWSRegion CACentral1 {
			get;
		} = new AWSRegion("ca-central-1",
			new string[] { "ca-central-1" },
			"s3-ca-central-1.amazonaws.com",
			"Canada (Central)",
			"Canada Central",
			true,
			0.025,
			0.0138,
			0.01104,
			0.0045,
			0.005,
			0.0018);
		public static AWSRegion CAWest1 {
			get;
		} = new AWSRegion("ca-west-1",
			new string[] { "ca-west-1" },
			"s3-ca-west-1.amazonaws.com",
			"Canada West (Calgary)",
			"Canada West",
			true,
			0.025,
			0.0138,
			0.01104,
			0.0045,
			0.005,
			0.0018);
		/// <summary>
		/// eu-west-1 lists the extra constraint "EU", so GetAWSRegionWithLocation("eu") also
		/// resolves here through its case-insensitive match.
		/// </summary>
		public static AWSRegion EUWest1 {
			get;
		} = new AWSRegion("eu-west-1",
			new string[] { "eu-west-1", "EU" },
			"s3-eu-west-1.amazonaws.com",
			"EU (Ireland)",
			"Ireland",
			true,
			0.023,
			0.0125,
			0.01,
			0.0036,
			0.004,
			0.00099);
		public static AWSRegion EUWest2 {
			get;
		} = new AWSRegion("eu-west-2",
			new string[] { "eu-west-2" },
			"s3-eu-west-2.amazonaws.com",
			"EU (London)",
			"London",
			true,
			0.024,
			0.0131,
			0.01048,
			0.00405,
			0.005,
			0.0018);
		public static AWSRegion EUWest3 {
			get;
		} = new AWSRegion("eu-west-3",
			new string[] { "eu-west-3" },
			"s3-eu-west-3.amazonaws.com",
			"EU (Paris)",
			"Paris",
			true,
			0.024,
			0.0131,
			0.01048,
			0.00405,
			0.005,
			0.0018);
		public static AWSRegion EUNorth1 {
			get;
		} = new AWSRegion("eu-north-1",
			new string[] { "eu-north-1" },
			"s3-eu-north-1.amazonaws.com",
			"EU (Stockholm)",
			"Stockholm",
			true,
			0.023,
			0.0125,
			0.01,
			0.0036,
			0.004,
			0.00099);
		public static AWSRegion EUCentral1 {
			get;
		} = new AWSRegion("eu-central-1",
			new string[] { "eu-central-1" },
			"s3-eu-central-1.amazonaws.com",
			"EU (Frankfurt)",
			"Frankfurt",
			true,
			0.0245,
			0.0135,
			0.0108,
			0.00405,
			0.005,
			0.0018);
		public static AWSRegion EUCentral2 {
			get;
		} = new AWSRegion("eu-central-2",
			new string[] { "eu-central-2" },
			"s3-eu-central-2.amazonaws.com",
			"EU (Zurich)",
			"Zurich",
			true,
			0.02695,
			0.01485,
			0.01188,
			0.004455,
			0.0055,
			0.00198);
		public static AWSRegion EUSouth1 {
			get;
		} = new AWSRegion("eu-south-1",
			new string[] { "eu-south-1" },
			"s3-eu-south-1.amazonaws.com",
			"EU (Milan)",
			"Milan",
			true,
			0.024,
			0.0131,
			0.0105,
			0.00405,
			0.005,
			0.0018);
		public static AWSRegion EUSouth2 {
			get;
		} = new AWSRegion("eu-south-2",
			new string[] { "eu-south-2" },
			"s3-eu-south-2.amazonaws.com",
			"EU (Spain)",
			"Spain",
			true,
			0.023,
			0.0125,
			0.01,
			0.00405,
			0.005,
			0.0018);
		public static AWSRegion APEast1 {
			get;
		} = new AWSRegion("ap-east-1",
			new string[] { "ap-east-1" },
			"s3-ap-east-1.amazonaws.com",
			"Asia Pacific (Hong Kong)",
			"Hong Kong",
			true,
			0.025,
			0.018,
			0.0144,
			0.0045,
			0.005,
			0.002);
		public static AWSRegion APSoutheast1 {
			get;
		} = new AWSRegion("ap-southeast-1",
			new string[] { "ap-southeast-1" },
			"s3-ap-southeast-1.amazonaws.com",
			"Asia Pacific (Singapore)",
			"Singapore",
			true,
			0.025,
			0.02,
			0.016,
			0.0045,
			0.005,
			0.002);
		public static AWSRegion APSoutheast2 {
			get;
		} = new AWSRegion("ap-southeast-2",
			new string[] { "ap-southeast-2" },
			"s3-ap-southeast-2.amazonaws.com",
			"Asia Pacific (Sydney)",
			"Sydney",
			true,
			0.025,
			0.019,
			0.0152,
			0.0045,
			0.005,
			0.002);
		public static AWSRegion APSoutheast3 {
			get;
		} = new AWSRegion("ap-southeast-3",
			new string[] { "ap-southeast-3" },
			"s3-ap-southeast-3.amazonaws.com",
			"Asia Pacific (Jakarta)",
			"Jakarta",
			true,
			0.025,
			0.0138,
			0.011,
			0.0045,
			0.005,
			0.002);
		public static AWSRegion APSoutheast4 {
			get;
		} = new AWSRegion("ap-southeast-4",
			new string[] { "ap-southeast-4" },
			"s3-ap-southeast-4.amazonaws.com",
			"Asia Pacific (Melbourne)",
			"Melbourne",
			true,
			0.025,
			0.0138,
			0.011,
			0.0045,
			0.005,
			0.002);
		public static AWSRegion APNortheast1 {
			get;
		} = new AWSRegion("ap-northeast-1",
			new string[] { "ap-northeast-1" },
			"s3-ap-northeast-1.amazonaws.com",
			"Asia Pacific (Tokyo)",
			"Tokyo",
			true,
			0.025,
			0.019,
			0.0152,
			0.0045,
			0.005,
			0.002);
		public static AWSRegion APNortheast2 {
			get;
		} = new AWSRegion("ap-northeast-2",
			new string[] { "ap-northeast-2" },
			"s3-ap-northeast-2.amazonaws.com",
			"Asia Pacific (Seoul)",
			"Seoul",
			true,
			0.025,
			0.018,
			0.0144,
			0.0045,
			0.005,
			0.002);
		public static AWSRegion APNortheast3 {
			get;
		} = new AWSRegion("ap-northeast-3",
			new string[] { "ap-northeast-3" },
			"s3-ap-northeast-3.amazonaws.com",
			"Asia Pacific (Osaka-Local)",
			"Osaka-Local",
			true,
			0.025,
			0.019,
			0.0152,
			0.0045,
			0.005,
			0.002);
		public static AWSRegion APSouth1 {
			get;
		} = new AWSRegion("ap-south-1",
			new string[] { "ap-south-1" },
			"s3-ap-south-1.amazonaws.com",
			"Asia Pacific (Mumbai)",
			"Mumbai",
			true,
			0.025,
			0.019,
			0.0152,
			0.0045,
			0.005,
			0.002);
		public static AWSRegion APSouth2 {
			get;
		} = new AWSRegion("ap-south-2",
			new string[] { "ap-south-2" },
			"s3-ap-south-2.amazonaws.com",
			"Asia Pacific (Hyderabad)",
			"Hyderabad",
			true,
			0.025,
			0.0138,
			0.011,
			0.0045,
			0.005,
			0.002);
		/// <summary>
		/// At 0.0405 per GB-month, sa-east-1 has the highest standard price in this table.
		/// </summary>
		public static AWSRegion SAEast1 {
			get;
		} = new AWSRegion("sa-east-1",
			new string[] { "sa-east-1" },
			"s3-sa-east-1.amazonaws.com",
			"South America (Sao Paulo)",
			"Sao Paulo",
			true,
			0.0405,
			0.026,
			0.0208,
			0.00765,
			0.0083,
			0.0032);
		/// <summary>
		/// From here on the stored hostnames use the dotted s3.&lt;region&gt; form rather than
		/// s3-&lt;region&gt;; GetAWSRegionWithHostname accepts both, but GetS3EndpointWithSSL
		/// returns whichever form is stored.
		/// </summary>
		public static AWSRegion AFSouth1 {
			get;
		} = new AWSRegion("af-south-1",
			new string[] { "af-south-1" },
			"s3.af-south-1.amazonaws.com",
			"Africa (Cape Town)",
			"Cape Town",
			true,
			0.0274,
			0.0149,
			0.0119,
			0.00405,
			0.005,
			0.0018);
		public static AWSRegion MECentral1 {
			get;
		} = new AWSRegion("me-central-1",
			new string[] { "me-central-1" },
			"s3.me-central-1.amazonaws.com",
			"Middle East (UAE)",
			"UAE",
			true,
			0.025,
			0.0138,
			0.01104,
			0.00405,
			0.005,
			0.0018);
		public static AWSRegion MESouth1 {
			get;
		} = new AWSRegion("me-south-1",
			new string[] { "me-south-1" },
			"s3.me-south-1.amazonaws.com",
			"Middle East (Bahrain)",
			"Bahrain",
			true,
			0.025,
			0.0138,
			0.01104,
			0.00405,
			0.005,
			0.0018);
		public static AWSRegion ILCentral1 {
			get;
		} = new AWSRegion("il-central-1",
			new string[] { "il-central-1" },
			"s3.il-central-1.amazonaws.com",
			"Israel (Tel Aviv)",
			"Tel Aviv",
			true,
			0.025,
			0.0138,
			0.01104,
			0.00405,
			0.005,
			0.0018);

		/// <summary>
		/// Matches theStorageClass case-sensitively against seven class names and returns the
		/// matching price field. Example: EUCentral1 with "DEEP_ARCHIVE" returns 0.0018.
		/// </summary>
		public double DollarsPerGBForStorageClass(string theStorageClass) {
			if(theStorageClass != null) {
				if(theStorageClass.Equals("STANDARD")) {
					return this.StandardStorageDollarsPerGBMonth;
				}
				else if(theStorageClass.Equals("STANDARD_IA")) {
					return this.StandardIAStorageDollarsPerGBMonth;
				}
				else if(theStorageClass.Equals("ONEZONE_IA")) {
					return this.OnezoneIAStorageDollarsPerGBMonth;
				}
				else if(theStorageClass.Equals("GLACIER")) {
					return this.GlacierStorageDollarsPerGBMonth;
				}
				else if(theStorageClass.Equals("GLACIER_IR")) {
					return this.GlacierIRStorageDollarsPerGBMonth;
				}
				else if(theStorageClass.Equals("DEEP_ARCHIVE")) {
					return this.DeepArchiveStorageDollarsPerGBMonth;
				}
				else if(theStorageClass.Equals("GLACIER_VAULT")) {
					// GLACIER_VAULT has no price of its own and reuses the GLACIER rate.
					return this.GlacierStorageDollarsPerGBMonth;
				}
			}
			// Reached for null and for any unmatched name, including lowercase forms such as
			// "glacier"; double.MaxValue makes any cost computed from it enormous rather than
			// zero.
			log.Error("invalid storage class: " + theStorageClass);
			return double.MaxValue;
		}
		
		/// <summary>
		/// Exact, case-sensitive comparison in AllRegions order; an unknown name returns null, and
		/// so does null, since string.Equals(null) is false.
		/// </summary>
		public static AWSRegion GetAWSRegionWithName(string theAWSRegionName) {
			foreach(AWSRegion awsRegion in AllRegions) {
				if(awsRegion.RegionName.Equals(theAWSRegionName)) {
					return awsRegion;
				}
			}
			return null;
		}
		/// <summary>
		/// Builds a new list on every read, so callers may change it freely; its order is the order
		/// every lookup scans in, and a region property left out of this array is invisible to all
		/// lookups.
		/// </summary>
		public static List<AWSRegion> AllRegions {
			get {
				return new List<AWSRegion>(new AWSRegion[] { USEast1, USEast2, USWest1, USWest2, CACentral1, CAWest1, EUWest1, EUWest2, EUWest3, EUCentral1, EUCentral2, EUNorth1, EUSouth1, EUSouth2, APEast1, APSoutheast1, APSoutheast2, APSoutheast3, APSoutheast4, APNortheast1, APNortheast2, APNortheast3, APSouth1, APSouth2, SAEast1, AFSouth1, MECentral1, MESouth1, ILCentral1 });
			}
		}

		public static AWSRegion GetAWSRegionWithS3Endpoint(Uri theEndpoint) {
			if (theEndpoint.Scheme.Equals("https")) {
				return GetAWSRegionWithHostname(theEndpoint.Host);
			} else {
				return null;
			}
		}
		
		/// <summary>
		/// A null hostname returns null at once; an unmatched one is logged at debug level and also
		/// returns null.
		/// </summary>
		public static AWSRegion GetAWSRegionWithHostname(string theHostname) {
			if (theHostname == null) {
				return null;
			}
			
			// us-east-1's global hostname contains no region name, so none of the forms generated
			// below would match it.
			if (theHostname.Equals("s3.amazonaws.com")) {
				return USEast1;
			}
			
			foreach (AWSRegion awsRegion in AllRegions) {
				// Three forms are accepted per region, each compared exactly and case-sensitively:
				// for ap-south-1, s3.ap-south-1.amazonaws.com, s3-ap-south-1.amazonaws.com and
				// s3.dualstack.ap-south-1.amazonaws.com all return APSouth1.
				string s3Hostname = "s3." + awsRegion.RegionName + ".amazonaws.com";
				string s3LegacyHostname = "s3-" + awsRegion.regionName + ".amazonaws.com";
				if (theHostname.Equals(s3Hostname) || theHostname.Equals(s3LegacyHostname) || theHostname.Equals(awsRegion.DualStackS3Hostname)) {
					return awsRegion;
				}
			}
			
			log.Debug("AWSRegion not found for S3 endpoint: " + theHostname);
			return null;
		}
		
		/// <summary>
		/// theLocation must not be null, since its Length is read first. An empty string means
		/// us-east-1; otherwise the first region with a constraint equal to theLocation, ignoring
		/// case, wins, and no match is logged and returns null.
		/// </summary>
		public static AWSRegion GetAWSRegionWithLocation(string theLocation) {
			if(theLocation.Length == 0) {
				return USEast1;
			}
			
			foreach(AWSRegion awsRegion in AllRegions) {
				foreach(string awsRegionLocation in awsRegion.S3LocationConstraints) {
					if(awsRegionLocation.Equals(theLocation, StringComparison.InvariantCultureIgnoreCase)) {
						return awsRegion;
					}
				}
			}
			
			log.Debug("no AWS region found for location " + theLocation);
			return null;
		}
		
		/// <summary>
		/// Returns the first region whose name is a prefix of theAvailabilityZone, scanning in
		/// AllRegions order; for example "eu-west-3b" gives EUWest3. The prefix test is
		/// case-sensitive, and theAvailabilityZone must not be null.
		/// </summary>
		public static AWSRegion awsRegionWithAvailabilityZone(string theAvailabilityZone) {
			foreach(AWSRegion region in AllRegions) {
				if(theAvailabilityZone.StartsWith(region.RegionName)) {
					return region;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Stores each argument directly: the constraint array is kept rather than copied, and
		/// S3LocationConstraints hands out that same array.
		/// </summary>
		private AWSRegion(string theRegionName,
		                  string[] theLocationConstraints,
		                  string theS3Hostname,
		                  string theDisplayName,
		                  string theShortDisplayName,
		                  bool theSupportsGlacier,
		                  double theStandardStorageDollarsPerGBMonth,
		                  double theStandardIAStorageDollarsPerGBMonth,
		                  double theOnezoneIAStorageDollarsPerGBMonth,
		                  double theGlacierStorageDollarsPerGBMonth,
		                  double theGlacierIRStorageDollarsPerGBMonth,
		                  double theDeepArchiveStorageDollarsPerGBMonth) {
			this.regionName = theRegionName;
			this.locationConstraints = theLocationConstraints;
			this.s3Hostname = theS3Hostname;
			this.displayName = theDisplayName;
			this.shortDisplayName = theShortDisplayName;
			this.supportsGlacier = theSupportsGlacier;
			this.standardStorageDollarsPerGBMonth = theStandardStorageDollarsPerGBMonth;
			this.standardIAStorageDollarsPerGBMonth = theStandardIAStorageDollarsPerGBMonth;
			this.onezoneIAStorageDollarsPerGBMonth = theOnezoneIAStorageDollarsPerGBMonth;
			this.glacierStorageDollarsPerGBMonth = theGlacierStorageDollarsPerGBMonth;
			this.glacierIRStorageDollarsPerGBMonth = theGlacierIRStorageDollarsPerGBMonth;
			this.deepArchiveStorageDollarsPerGBMonth = theDeepArchiveStorageDollarsPerGBMonth;
		}
		
		public string RegionName {
			get {
				return this.regionName;
			}
		}
		public string[] S3LocationConstraints {
			get {
				return this.locationConstraints;
			}
		}
		public string S3Hostname {
			get {
				return this.s3Hostname;
			}
		}
		/// <summary>
		/// Derived rather than stored: for eu-north-1 this gives
		/// s3.dualstack.eu-north-1.amazonaws.com, the third form GetAWSRegionWithHostname accepts.
		/// </summary>
		public string DualStackS3Hostname {
			get {
				return "s3.dualstack." + this.RegionName + ".amazonaws.com";
			}
		}
		/// <summary>
		/// Returns the first constraint, or null when the array is empty, which among the regions
		/// here happens only for us-east-1.
		/// </summary>
		public string DefaultS3LocationConstraint {
			get {
				if(locationConstraints.Length == 0) {
					return null;
				}
				return locationConstraints[0];
			}
		}
		public string DisplayName {
			get {
				return this.displayName;
			}
		}
		public string ShortDisplayName {
			get {
				return this.shortDisplayName;
			}
		}
		
		public bool SupportsGlacier {
			get {
				return this.supportsGlacier;
			}
		}
		public double StandardStorageDollarsPerGBMonth {
			get {
				return this.standardStorageDollarsPerGBMonth;
			}
		}
		public double StandardIAStorageDollarsPerGBMonth {
			get {
				return this.standardIAStorageDollarsPerGBMonth;
			}
		}
		public double OnezoneIAStorageDollarsPerGBMonth {
			get {
				return this.onezoneIAStorageDollarsPerGBMonth;
			}
		}
		public double GlacierStorageDollarsPerGBMonth {
			get {
				return this.glacierStorageDollarsPerGBMonth;
			}
		}
		public double GlacierIRStorageDollarsPerGBMonth {
			get {
				return this.glacierIRStorageDollarsPerGBMonth;
			}
		}
		
		public double DeepArchiveStorageDollarsPerGBMonth {
			get {
				return this.deepArchiveStorageDollarsPerGBMonth;
			}
		}
		/// <summary>
		/// Every service getter below except the S3 one delegates to GetEndpoint with a lowercase
		/// service prefix.
		/// </summary>
		public Uri GetRDSEndpointWithSSL(bool useSSL) {
			return GetEndpoint("rds", useSSL);
		}
		public Uri GetEC2EndpointWithSSL(bool useSSL) {
			return GetEndpoint("ec2", useSSL);
		}
		public Uri GetS3EndpointWithSSL(bool useSSL) {
			return new Uri("http" + (useSSL ? "s" : "") + "://" + this.s3Hostname);
		}
		public Uri GetSNSEndpointWithSSL(bool useSSL) {
			return GetEndpoint("sns", useSSL);
		}
		public Uri GetSQSEndpointWithSSL(bool useSSL) {
			return GetEndpoint("sqs", useSSL);
		}
		public Uri GetGlacierEndpointWithSSL(bool useSSL) {
			return GetEndpoint("glacier", useSSL);
		}
		
		private Uri GetEndpoint(string theServiceName, bool useSSL) {
			return new Uri("http" + (useSSL ? "s" : "") + "://" + theServiceName + "." + this.regionName + ".amazonaws.com");
		}
		
		/// <summary>
		/// Returns the long display name, such as "EU (Paris)", so string conversion shows that
		/// rather than the region code.
		/// </summary>
		public override string ToString() {
			return this.displayName;
		}
	}
}
