/*
 * Calls three Amazon Glacier REST operations in one region: starting an archive-retrieval job,
 * downloading a job's output and deleting an archive. Each method builds a URI under BaseURI and
 * sends it through a GlacierRequest signed with the region and the GlacierAuthorizationProvider. A
 * null GlacierResponse counts as failure, with error already set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using log4net;
using Newtonsoft.Json;

namespace Selrinor {
	public class GlacierService {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public const int GLACIER_ERROR_UNEXPECTED_RESPONSE = -51001;
		public const int GLACIER_ERROR_AMAZON_ERROR = -51002;
		public const int GLACIER_INVALID_PARAMETERS = -51003;
		
		private GlacierAuthorizationProvider _gap;
		private string _regionName;
		
		public GlacierService(GlacierAuthorizationProvider theGAP, string theRegionName) {
			_gap = theGAP;
			_regionName = theRegionName;
		}
		
		public static string GetErrorDomain() {
			return "GlacierServiceErrorDomain";
		}
		
		// returns job ID
		public string InitiateRetrievalJob(string theVaultName, string theArchiveId, string theSNSTopicArn, OpDelegate theOD, ref FError error) {
			string tier = "Standard";
			
			Dictionary<string, object> requestParams = new Dictionary<string, object>();
			requestParams["Type"] = "archive-retrieval";
			requestParams["ArchiveId"] = theArchiveId;
			requestParams["Description"] = "Retrieve archive " + theArchiveId;
			requestParams["SNSTopic"] = theSNSTopicArn;
			requestParams["Tier"] = tier;
			string reqBody = JsonConvert.SerializeObject(requestParams);
			byte[] reqBodyBytes = Encoding.UTF8.GetBytes(reqBody);
			
			Uri uri = new Uri(BaseURI() + "/-/vaults/" + theVaultName + "/jobs");
			GlacierRequest req = new GlacierRequest("POST", uri, _regionName, _gap);
			req.SetHeader("Content-Length", reqBodyBytes.Length.ToString());
			using (MemoryStream bodyStream = new MemoryStream(reqBodyBytes)) {
				using (MemoryStream theResponseBody = new MemoryStream()) {
					GlacierResponse res = req.Execute(bodyStream, 0, bodyStream.Length, theResponseBody, theOD, ref error);
					if (res == null) {
						// error already set
						return null;
					}
					
					string jobId = res.GetHeader("x-amz-job-id");
					if (jobId == null) {
						error = new FError(GetErrorDomain(), -1, "missing x-amz-job-id header in response");
					}
					return jobId;
				}
			}
		}
		
		/// <summary>
		/// Writes the job output into the caller's theOutBuffer and returns true on any successful
		/// response.
		/// </summary>
		public bool GetData(string theVaultName, string theJobId, MemoryStream theOutBuffer, OpDelegate theOD, ref FError error) {
			Uri uri = new Uri(BaseURI() + "/-/vaults/" + theVaultName + "/jobs/" + theJobId + "/output");
			GlacierRequest req = new GlacierRequest("GET", uri, _regionName, _gap);
			GlacierResponse res = req.Execute(null, 0, 0, theOutBuffer, theOD, ref error);
			if (res == null) {
				// error already set
				return false;
			}
			return true;
		}
		
		public bool DeleteArchive(string theArchiveId, string theVaultName, OpDelegate theOD, ref FError error) {
			Uri uri = new Uri(BaseURI() + "/-/vaults/" + theVaultName + "/archives/" + theArchiveId);
			GlacierRequest req = new GlacierRequest("DELETE", uri, _regionName, _gap);
			// The response body is read into a local stream and discarded; only success or failure
			// is reported.
			using (MemoryStream theResponseBody = new MemoryStream()) {
				GlacierResponse res = req.Execute(null, 0, 0, theResponseBody, theOD, ref error);
				if (res == null) {
					// error already set
					return false;
				}
			}
			return true;
		}
		
		private string BaseURI() {
			if (Environment.GetEnvironmentVariable("AWS_HOST") != null) {
				return Environment.GetEnvironmentVariable("AWS_HOST") + "/aws/glacier";
			}
			else {
				return "https://glacier." + _regionName + ".amazonaws.com";
			}
		}
	}
}
