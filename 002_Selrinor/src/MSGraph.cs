/*
 * Implements the ItemFS storage interface on the Microsoft Graph drive API. Each request is a path
 * under the drive root, prefixed with /me unless the SharePoint flag is set, and carries the
 * refresh token given at construction. Reads return item metadata or file content, optionally a
 * byte range, and a delete of an item that is not found counts as success. Writes go through
 * CreateFile, which retries DoCreateOrOverwriteFileItemAtomically, which restarts the one-shot
 * upload on not-found. The one-shot upload opens an upload session, PUTs the data in chunks,
 * resumes from the server's offset after transient failures, and checks the returned hash. Many
 * ItemFS members just return a not-available error.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace Selrinor {
	public class MSGraph : ItemFS 
	{
		public static string ErrorDomain {
			get { return MSGraphConstants.ErrorDomain; }
		}

		/// <summary>
		/// CreateFile counts only non-transient failures against this limit, and the ninth counted
		/// failure ends its loop.
		/// </summary>
		private readonly int MAX_FILE_OVERWRITE_TRIES = 8;
		/// <summary>
		/// Wall-clock limit of 10 minutes on CreateFile's retry loop, measured from its first
		/// attempt. It is skipped for an HTTPConnection -138 error that happened before any upload
		/// session was created.
		/// </summary>
		private readonly double MAX_RETRY_DURATION_SECONDS = 600.0;

		/// <summary>
		/// Bytes per PUT in an upload session: 10 * 1024 * 64 = 655,360 (640 KiB). A 1,500,000-byte
		/// upload goes up as 0-655359, 655360-1310719 and 1310720-1499999.
		/// </summary>
		private readonly int UPLOAD_SESSION_CHUNK_SIZE = 10 * 1024 * 64;
		/// <summary>
		/// The number of resumes in a row, within one upload session, in which the server's next
		/// expected offset did not move past the current offset. Reaching 3 abandons the session.
		/// </summary>
		private readonly int MAX_UPLOAD_SESSION_RESUMES_WITHOUT_PROGRESS = 3;

		public MSGraph(string theRefreshToken, bool theIsSharePoint, MSGraphDelegate theDelegate) 
		{
			_refreshToken = theRefreshToken;
			_isSharePoint = theIsSharePoint;
			// The delegate is passed to each MSGraphRequest.Execute call that this class makes.
			_delegate = theDelegate;
		}

		/// <summary>
		/// Fetches the signed-in user's profile from /me/ and returns it parsed as a JSON object.
		/// Returns null with error set if the request or the parsing fails.
		/// </summary>
		public JObject GetAbout(OpDelegate theOD, ref FError error) {
			MSGraphRequest req = MSGraphRequest.New("GET", "https://graph.microsoft.com/v1.0", "/me/", null, _refreshToken, false, ref error);
			if (req == null) {
				return null;
			}

			using (MemoryStream responseData = new MemoryStream()) {
				if (!req.Execute(null, -1, -1, responseData, _delegate, null, theOD, ref error)) {
					return null;
				}
				return JSONSerialization.JObjectWithData(responseData.ToArray(), ref error);
			}
		}

		public bool? IsObjectLockEnabledForPath(string thePath, ref FError error) { return false; }
		public bool LockFileAtPath(string thePath, DateTime theLockUntilUtc, OpDelegate theOD, ref FError error) { error = new FError(GetErrorDomain(), -1, "object lock not available"); return false; }

		/// <summary>
		/// Tests the token by listing thePath, and has three outcomes. A listing means true. Error
		/// code -26 or 401 goes into storageLocationError and returns false. Any other failure goes
		/// into error and returns null.
		/// </summary>
		public bool? OAuthTokenIsvalidAtPath(string thePath, ref FError storageLocationError, ref FError error) {
			FError fsError = null;
			Dictionary<string,Item> dict = ItemsByNameInDirectory(thePath, null, ref fsError);
			if (dict == null) {
				if (fsError.Code == -26 || fsError.Code == 401) {
					storageLocationError = fsError;
					return false;
				}
				error = fsError;
				return null;
			}
			return true;
		}
		/// <summary>
		/// Builds an Item from the drive item's metadata. A folder facet in the JSON marks a
		/// directory, and only files get a size, a modified time and a checksum.
		/// </summary>
		public Item ItemAtPath(string thePath, OpDelegate theOD, ref FError error) {
			// For thePath "/a/b.txt" without SharePoint this gives "/me/drive/root:/a/b.txt".
			string urlString = (_isSharePoint ? "" : "/me") + "/drive/root:" + thePath;
			MSGraphRequest req = MSGraphRequest.New("GET", "https://graph.microsoft.com/v1.0", urlString, null, _refreshToken, false, ref error);
			if (req == null) {
				return null;
			}

			FError fsError = null;
			using (MemoryStream responseData = new MemoryStream()) {
				if (!req.Execute(null, -1, -1, responseData, _delegate, null, theOD, ref fsError)) {
					error = fsError;
					// Code -2 is treated as not found, and its message is replaced so that it
					// names the path.
					if (fsError.Code == -2) {
						error = fsError.ErrorWithModifiedDescription(thePath + " not found");
					}
					return null;
				}

				JObject dict = JSONSerialization.JObjectWithData(responseData.ToArray(), ref error);
				if (dict == null) {
					return null;
				}

				Item retval = new Item();
				retval.Name = dict["name"].Value<string>();
				retval.IsDirectory = (dict["folder"] != null);
				if (!retval.IsDirectory) {
					// A missing or unparsable size, date or hash is only logged. The Item is still
					// returned with whatever fields were set before the exception.
					try {
						retval.FileSize = dict["size"].Value<ulong>();
						retval.FileLastModifiedUtc = dict["lastModifiedDateTime"].Value<DateTime>();

						// checksum:
						if (dict["file"] != null && dict["file"]["hashes"] != null) {
							JToken hashes = dict["file"]["hashes"];
							// quickXorHash is preferred over sha1Hash. The stored checksum carries
							// an algorithm prefix, for example "quickXorHash:" followed by the
							// server's value.
							if (hashes["quickXorHash"] != null) {
								string checksumValue = hashes["quickXorHash"].Value<string>();
								retval.Checksum = "quickXorHash:" + checksumValue;
							}
							else if (hashes["sha1Hash"] != null) {
								string checksumValue = hashes["sha1Hash"].Value<string>();
								retval.Checksum = "sha1:" + checksumValue;
							}
						}
					}
					catch (Exception ex) {
						log.Debug("exception in MSGraph.ItemAtPath: " + ex.Message + "; " + ex.StackTrace);
						log.Error("failed to read size value for item " + retval.Name + ": " + ex.Message);
					}
				}
				return retval;
			}
		}

		public Dictionary<string,Item> ItemsByNameInDirectory(string thePath, OpDelegate theOD, ref FError error) {
			// A new lister, with the same token and SharePoint flag, is made for each call and
			// does the whole listing.
			MSGraphFolderLister lister = new MSGraphFolderLister(_refreshToken, _isSharePoint, thePath);
			return lister.ItemsByName(_delegate, theOD, ref error);
		}

		public Dictionary<string,Item> ItemsByNameInDirectory(string thePath, bool theIncludeDeletedItems, OpDelegate theOD, ref FError error) {
			if (theIncludeDeletedItems) {
				// Deleted items can't be listed, so this fails before any request is made.
				error = new FError(GetErrorDomain(), -1, "includeDeletedItems not supported for this storage type");
				return null;
			}
			return ItemsByNameInDirectory(thePath, theOD, ref error);
		}

		public byte[] ContentsOfFileWithGeneration(string thePath, string theGeneration, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			// This call and the rewrite and recover calls below fail at once with a not-supported
			// error and make no request.
			error = new FError(GetErrorDomain(), -1, "generation-aware read not supported for this storage type");
			return null;
		}
		public bool RewriteFileAtPath(string thePath, string theGeneration, DateTime? theLockUntilUtc, OpDelegate theOD, ref FError error) {
			error = new FError(GetErrorDomain(), -1, "rewrite not supported for this storage type");
			return false;
		}
		public bool RecoverDeletedFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error) {
			error = new FError(GetErrorDomain(), -1, "recover not supported for this storage type");
			return false;
		}

		public byte[] ContentsOfFile(string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			return ContentsOfFile(thePath, true, theDTD, theOD, ref error);
		}
		public byte[] ContentsOfFile(string thePath, bool theRefreshItemIdCacheIfNotFound, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			// Passing -1 for offset and length makes ReadContentsOfRange fetch the whole file with
			// no Range header.
			return this.ContentsOfRange(-1, -1, thePath, theDTD, theOD, ref error);
		}
		/// <summary>
		/// Buffers the read in a new MemoryStream and returns its bytes, or null on any failure.
		/// </summary>
		public byte[] ContentsOfRange(long offset, long length, string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			byte[] retval = null;

			using (MemoryStream os = new MemoryStream()) {
				if (!this.ReadContentsOfRange(offset, length, thePath, os, theDTD, theOD, ref error)) {
					return null;
				}
				retval = os.ToArray();
			}
			return retval;
		}
		public bool ReadContentsOfRange(long offset, long length, string thePath, MemoryStream theOutputStream, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			// Downloads the item's ":/content" into theOutputStream.
			string urlString = (_isSharePoint ? "" : "/me") + "/drive/root:" + thePath + ":/content";
			MSGraphRequest req = MSGraphRequest.New("GET", "https://graph.microsoft.com/v1.0", urlString, null, _refreshToken, false, ref error);
			if (req == null) {
				return false;
			}

			// The output stream is emptied first, so data from an earlier use never mixes into the
			// result.
			Streams.SetLengthAndPositionToZero(theOutputStream);
			if (offset >= 0 && length >= 0) {
				// The range end is inclusive: offset 100 and length 50 request bytes 100-149. A
				// negative offset or length means the whole file.
				req.AddRange(offset, offset + length - 1);
			}
			FError fsError = null;
			if (!req.Execute(null, -1, -1, theOutputStream, _delegate, theDTD, theOD, ref fsError)) {
				error = fsError;
				if (fsError.Code == -2) {
					error = fsError.ErrorWithModifiedDescription(thePath + " not found");
				}
				return false;
			}

			// The body must be exactly the requested length. Any other length, for example a full
			// file returned instead of the range, is an error.
			if (offset >= 0 && length >= 0 && theOutputStream.Length != length) {
				error = new FError(ErrorDomain, -1, "requested bytes at " + offset + " length " + length + " but got " + theOutputStream.Length + " bytes");
				return false;
			}
			return true;
		}

		public Item CreateFile(MemoryStream theStream, string streamDescription, long offset, long length, string thePath, string theStorageClass, DateTime? theLockUntilUtc, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			// Uploads length bytes of theStream, starting at offset, to thePath, replacing any
			// existing item, and retries failed attempts. Any exception becomes an FError with
			// code -1.
			try {
				FError fsError = null;
				Item item = null;
				int tries = 0;
				DateTime startTimeDateTimeUtc = DateTime.UtcNow;
				bool uploadSessionCreated;
				while (true) {
					// Reset on each pass, so that the -138 check below reflects only the latest
					// attempt.
					uploadSessionCreated = false;
					item = DoCreateOrOverwriteFileItemAtomically(theStream, offset, length, thePath, theDTD, theOD, ref uploadSessionCreated, ref fsError);
					if (item != null) {
						break;
					}

					log.Debug("CreateFile: " + fsError.ToString());
					string fsErrorCode = fsError.UserInfo.GetString("code");
					// Conflicts (409 resourceModified or nameAlreadyExists), a lost upload session
					// (404) and a hash mismatch (-141) are retried without asking theOD. Other
					// transient errors ask theOD whether to continue, and other non-transient
					// errors end the loop with that error.
					if (fsError.Code == 409 && (fsErrorCode != null) && fsErrorCode.Equals("resourceModified")) {
						log.Debug("resource was modified; retrying create file " + thePath);
					}
					else if (fsError.Code == 409 && (fsErrorCode != null) && fsErrorCode.Equals("nameAlreadyExists")) {
						log.Debug("file already exists; retrying to overwrite file " + thePath);
					}
					else if (fsError.Code == 404) {
						// upload session wasn't found or wasn't found for this user. resume.
						log.Debug("upload session went away; try again");

					}
					else if (fsError.Code == -141) {
						log.Debug("corruption happened during upload; try again");
					}
					else {
						if (fsError.IsTransientError()) {
							if (!theOD.OpShouldContinue(ref error)) {
								break;
							}
						}
						else {
							error = fsError;
							break;
						}
					}
					// Transient failures don't count toward MAX_FILE_OVERWRITE_TRIES. They are
					// bounded by the time limit below and, outside the listed codes, by theOD.
					if (!fsError.IsTransientError()) {
						++tries;
					}
					if (tries > MAX_FILE_OVERWRITE_TRIES) {
						log.Error("tried " + tries + " times to overwrite " + thePath);
						error = fsError;
						break;
					}

					// A transient HTTPConnection -138 error from before an upload session existed
					// exempts this attempt from the 600-second limit.
					bool shouldRetry = !uploadSessionCreated && fsError.IsErrorWithDomainAndCode(HTTPConnection.GetErrorDomain(), -138);
					double elapsedSecs = (DateTime.UtcNow - startTimeDateTimeUtc).TotalSeconds;
					if (!shouldRetry && elapsedSecs > MAX_RETRY_DURATION_SECONDS) {
						log.Error("retried for " + elapsedSecs + " seconds; giving up overwriting " + thePath + ": " + (fsError == null ? "" : fsError.ToString()));
						error = fsError;
						break;
					}
				} // while (true)
				return item;
			}
			catch (Exception exc) {
				error = new FError(MSGraphConstants.ErrorDomain, -1, exc.Message);
				return null;
			}
		}

		public bool RemoveFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error) {
			// Deletes the drive item at thePath.
			log.Debug("removing MSGraph item " + thePath);
			string urlString = (_isSharePoint ? "" : "/me") + "/drive/root:" + thePath;
			MSGraphRequest req = MSGraphRequest.New("DELETE", "https://graph.microsoft.com/v1.0", urlString, null, _refreshToken, false, ref error);
			if (req == null) {
				return false;
			}
			FError fsError = null;
			using (MemoryStream responseData = new MemoryStream()) {
				if (!req.Execute(null, -1, -1, responseData, _delegate, null, theOD, ref fsError)) {
					// Not found (-2 in this class's domain) counts as success, so deleting
					// something that is already gone returns true.
					if (!fsError.IsErrorWithDomainAndCode(ErrorDomain, -2)) {
						error = fsError;
						return false;
					}
				}
			}
			return true;
		}
		public bool RemoveDirectoryAtPath(string thePath, OpDelegate theOD, ref FError error) {
			// Folders are deleted through the same path-based DELETE as files.
			return RemoveFileAtPath(thePath, null, theOD, ref error);
		}

		public ulong? FreeBytesAtPath(string thePath, ref FError error) {
			// Returns the drive's remaining quota in bytes, read from the /me/drive response.
			MSGraphRequest req = MSGraphRequest.New("GET", "https://graph.microsoft.com/v1.0", "/me/drive", null, _refreshToken, false, ref error);
			if (req == null) {
				return null;
			}
			using (MemoryStream responseData = new MemoryStream()) {
				if (!req.Execute(null, -1, -1, responseData, _delegate, null, null, ref error)) {
					return null;
				}

				try {
					string responseString = Encoding.UTF8.GetString(responseData.ToArray());
					log.Debug("/me/drive response: " + responseString);
					JToken json = JToken.Parse(responseString);
					JToken quota = json["quota"];
					long remaining = quota["remaining"].Value<long>();

					// A remaining value of zero is not trusted in two cases: a business drive, or
					// a quota whose total, used and deleted are all zero. Both report
					// Int64.MaxValue, so callers see the space as unlimited.
					if (remaining == 0 && json["driveType"] != null && json["driveType"].Value<string>().Equals("business")) {
						log.Warn("Microsoft doesn't return quota information for OneDrive business accounts; ignoring");
						remaining = Int64.MaxValue;
					}
					else if (remaining == 0 && quota["total"] != null && quota["total"].Value<long>() == 0 && quota["used"] != null && quota["used"].Value<long>() == 0 && quota["deleted"] != null && quota["deleted"].Value<long>() == 0) {
						log.Warn("Microsoft not returning valid quota information for OneDrive account; ignoring");
						remaining = Int64.MaxValue;
					}
					else {
						log.Info("available bytes in MSGraph account: " + remaining);
					}

					// A negative remaining (over quota) is reported as no free space.
					return (ulong)Math.Max(remaining, 0L);
				}
				catch (Exception exc) {
					// Missing quota fields or malformed JSON throw, and end up here as an error
					// with code -1.
					log.Debug(exc.ToString());
					error = new FError(ErrorDomain, -1, "Error getting quota values: " + exc.Message);
					return null;
				}
			}
		}

		public bool ClearItemIdCache(ref FError error) {
			return true;
		}

		public string GetErrorDomain() {
			return "MSGraphErrorDomain";
		}

		/**
		 * ItemFS methods:
		 */

		public List<string> ItemNamesInDirectory(string thePath, OpDelegate theOD, ref FError error) {
			// Each of these ItemFS members fails at once with "ItemFS method not available". The
			// reparse-tag out parameters are set to 0.
			error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
			return null;
		}
		public Stat LstatPath(string thePath, OpDelegate theOD, ref FError error) {
			error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
			return null;
		}
		public string AclTextForPath(string thePath, OpDelegate theOD, ref FError error) {
			error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
			return null;
		}
		public bool ReadReparseTagAtPath(string thePath, out uint outReparseTag, OpDelegate theOD, ref FError error) {
			outReparseTag = 0;
			error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
			return false;
		}
		public byte[] ReadReparsePointAtPath(string thePath, out uint outReparseTag, OpDelegate theOD, ref FError error) {
			outReparseTag = 0;
			error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
			return null;
		}
		public FileStream OpenPathForReading(string thePath, OpDelegate theOD, ref FError error) {
			error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
			return null;
		}

		/**
		 * Private methods:
		 */

		private Item DoCreateOrOverwriteFileItemAtomically(MemoryStream theStream, long offset, long length, string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref bool uploadSessionCreated, ref FError error) {
			// Repeats the single upload until it returns an item, fails with anything other than
			// not-found (-2), or theOD says to stop. With a null theOD it stops after the first
			// not-found.
			Item item = null;
			for (;;) {
				FError fsError = null;
				item = DoCreateOrOverwriteFileItemAtomicallyOnce(theStream, offset, length, thePath, theDTD, theOD, ref uploadSessionCreated, ref fsError);
				if (item != null) {
					break;
				}
				else if (fsError.Code != -2) {
					error = fsError;
					break;
				}
				else if (theOD == null || !theOD.OpShouldContinue(ref error)) {
					break;
				}
				log.Info("Microsoft returned not-found error on uploading file; starting over");
			}
			return item;
		}

		/// <summary>
		/// Runs one complete upload. It POSTs createUploadSession, PUTs the data to the returned
		/// uploadUrl in chunks, then checks the server's hash against one computed locally.
		/// uploadSessionCreated becomes true once an upload URL is in hand, and CreateFile uses it
		/// to decide whether the time limit applies.
		/// </summary>
		private Item DoCreateOrOverwriteFileItemAtomicallyOnce(MemoryStream theStream, long offset, long length, string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref bool uploadSessionCreated, ref FError error) {
			log.Debug("creating/overwriting MSGraph item " + thePath);
			uploadSessionCreated = false;
			string urlString = (_isSharePoint ? "" : "/me") + "/drive/root:" + thePath + ":/createUploadSession";
			MSGraphRequest req = MSGraphRequest.New("POST", "https://graph.microsoft.com/v1.0", urlString, null, _refreshToken, false, ref error);
			if (req == null) {
				return null;
			}
			try {
				using (MemoryStream responseData = new MemoryStream()) {

					JObject itemInfo = new JObject();
					// "replace" makes the session overwrite an existing file at thePath instead of
					// failing.
					itemInfo["@microsoft.graph.conflictBehavior"] = "replace";

					JObject dict = new JObject();
					dict["item"] = itemInfo;
					string jsonString = JsonConvert.SerializeObject(dict);
					byte[] bytes = Encoding.UTF8.GetBytes(jsonString);
					req.SetRequestHeader("Content-Type", "application/json");

					using (MemoryStream inputStream = new MemoryStream(bytes)) {
						// The request body is
						// {"item":{"@microsoft.graph.conflictBehavior":"replace"}}.
						if (!req.Execute(inputStream, 0, bytes.Length, responseData, _delegate, theDTD, theOD, ref error)) {
							return null;
						}
					}

					byte[] data = responseData.ToArray();
					// The uploadUrl is a full URL that is used directly by HTTPConnection rather
					// than through MSGraphRequest. A missing uploadUrl field throws into the outer
					// catch.
					Uri uploadUri = new Uri(JToken.Parse(Encoding.UTF8.GetString(data))["uploadUrl"].Value<string>());
					uploadSessionCreated = true;

					using (MemoryStream responseStream = new MemoryStream()) {

						double startTimeInterval = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);

						// Copy the DataTransferDelegate's HTTPThrottle, if any.
						HTTPThrottle throttleCopy = null;
						if (theDTD != null) {
							throttleCopy = theDTD.DataTransferDelegateHTTPThrottle();
							if (throttleCopy != null) {
								throttleCopy = new HTTPThrottle(throttleCopy.Type, throttleCopy.KBPS);
							}
						}
						// Positions here are relative to offset in theStream. A position moves by
						// count after a successful PUT, or jumps to the server-reported offset
						// after an interruption.
						long currentUploadOffset = 0;
						int resumes = 0;
						while (currentUploadOffset < length) {
							long count = length - currentUploadOffset;
							if (count > UPLOAD_SESSION_CHUNK_SIZE) {
								count = UPLOAD_SESSION_CHUNK_SIZE;
							}

							HTTPConnection conn = new HTTPConnection(uploadUri, "PUT");
							// The Content-Range end is inclusive and the total is length. At
							// position 655360 of a 1,500,000-byte upload the header reads "bytes
							// 655360-1310719/1500000".
							string contentRangeString = "bytes " + currentUploadOffset + "-" + (currentUploadOffset + count - 1) + "/" + length;
							conn.SetRequestHeader("Content-Range", contentRangeString);
							// Cleared for each chunk, so that after the loop it holds only the
							// last PUT's response, which is parsed below for hashes.
							Streams.SetLengthAndPositionToZero(responseStream);
							FError fsError = null;
							// The chunk is read from theStream at offset plus the session-relative
							// position.
							if (!conn.ExecuteRequest(theStream, offset + currentUploadOffset, count, responseStream, theDTD, ref fsError)) {
								if (!fsError.IsTransientError()) {
									error = fsError;
									return null;
								}
								if (theOD != null && !theOD.OpShouldContinue(ref error)) {
									return null;
								}

								// After a transient failure the session status decides where to
								// continue, rather than assuming the whole chunk was lost.
								long offsetToResume = 0;
								FError resumeFSError = null;
								if (!this.GetNextExpectedOffsetForUploadSession(uploadUri, thePath, length, ref offsetToResume, ref resumeFSError)) {
									log.Info("upload of " + thePath + " interrupted at byte " + currentUploadOffset + " (" + fsError.Description + "); could not get upload session status: " + resumeFSError.Description);
									error = resumeFSError;
									return null;
								}
								if (offsetToResume >= length) {
									// Finished, but Microsoft returns 502.
									log.Info("upload of " + thePath + " interrupted at byte " + currentUploadOffset + " (" + fsError.Description + "); server reports all bytes received; starting over to get item metadata");
									// Returns the transient error, so CreateFile decides whether
									// to try a fresh upload.
									error = fsError;
									return null;
								}
								// Progress since the last interruption resets the counter. If the
								// server offset stays at 655360 through three interruptions, the
								// session is abandoned.
								if (offsetToResume > currentUploadOffset) {
									resumes = 0;
								}
								else {
									++resumes;
									if (resumes >= MAX_UPLOAD_SESSION_RESUMES_WITHOUT_PROGRESS) {
										log.Info("upload of " + thePath + " interrupted at byte " + currentUploadOffset + " (" + fsError.Description + ") " + resumes + " times without progress; giving up on this upload session");
										error = fsError;
										return null;
									}
								}

								log.Info("upload of " + thePath + " interrupted at byte " + currentUploadOffset + " (" + fsError.Description + "); resuming from byte " + offsetToResume);
								currentUploadOffset = offsetToResume;
							}
							else {
								int httpResult = conn.ResponseCode;
								// Only 200, 201 and 202 count as success. Any other status is
								// turned into an FError by MSGraphErrorResult.
								if (httpResult != 200 && httpResult != 201 && httpResult != 202) {
									MSGraphErrorResult result = new MSGraphErrorResult("PUT " + thePath, conn, responseStream, conn.GetResponseHeaderForKey("Content-Type"), conn.ResponseCode);
									error = result.Error;
									return null;
								}
								currentUploadOffset += count;
							}
						} // while currentUploadOffset < length

						// Create local item from upload response data so we don't have to read it again.
						JToken uploadResponseJson = JToken.Parse(Encoding.UTF8.GetString(responseStream.ToArray()));
						// The metadata is filled in locally: the name comes from the last path
						// component, the size from length, and the modified time from the local
						// clock.
						Item item = new Item();
						item.Name = Strings.GetLastPathComponent(thePath);
						item.IsDirectory = false;
						item.FileLastModifiedUtc = DateTime.UtcNow;
						item.FileSize = (ulong)length;
						try {
							if (uploadResponseJson["file"] != null && uploadResponseJson["file"]["hashes"] != null) {
								JToken hashes = uploadResponseJson["file"]["hashes"];
								if (hashes["quickXorHash"] != null) {
									string checksumValue = hashes["quickXorHash"].Value<string>();
									// The hash is recomputed over the same byte window that was
									// uploaded. A mismatch returns -141, which CreateFile retries.
									byte[] checksum = QuickXorHash.ComputeHash(theStream, offset, length);
									// The local digest is Base64-encoded and lowercased, and the
									// comparison ignores case as well.
									string thisChecksumString = Bytes.EncodeBase64(checksum).ToLower();
									if (!thisChecksumString.Equals(checksumValue, StringComparison.InvariantCultureIgnoreCase)) {
										error = new FError(ErrorDomain, -141, "quickxorhash of uploaded file does not match");
										return null;
									}
									item.Checksum = "quickXorHash:" + checksumValue;
								}
								else if (hashes["sha1Hash"] != null) {
									string checksumValue = hashes["sha1Hash"].Value<string>();
									byte[] checksum = SHA1Hash.ComputeHash(theStream, offset, length);
									// SHA-1 is compared as hex text, ignoring case.
									if (!Strings.HexStringWithBytes(checksum).Equals(checksumValue, StringComparison.InvariantCultureIgnoreCase)) {
										error = new FError(ErrorDomain, -141, "sha1 of uploaded file does not match");
										return null;
									}
									item.Checksum = "sha1:" + checksumValue;
								}

							}
						}
						catch (Exception exc) {
							// Hash parsing failures are only logged, and the item is returned
							// without a checksum.
							log.Error("failed to get checksum of uploaded item: " + exc.Message);
						}
						return item;
					} // using responseStream
				}
			}
			catch (Exception exc) {
				log.Debug(exc.ToString());
				error = new FError(ErrorDomain, -1, "Create MS file " + thePath + ": " + exc.Message);
				return null;
			}
		}

		/// <summary>
		/// Asks the upload session URL for its status and returns, in offset, the start of the
		/// first nextExpectedRanges entry. An absent or empty list is reported as offset = length.
		/// For example, ["655360-"] gives 655360 and ["100-199","400-"] gives 100.
		/// </summary>
		private bool GetNextExpectedOffsetForUploadSession(Uri uploadUri, string thePath, long length, ref long offset, ref FError error) {
			try {
				using (MemoryStream responseStream = new MemoryStream()) {
					HTTPConnection conn = new HTTPConnection(uploadUri, "GET");
					if (!conn.ExecuteRequest(null, 0, 0, responseStream, null, ref error)) {
						return false;
					}
					if (conn.ResponseCode != 200) {
						MSGraphErrorResult result = new MSGraphErrorResult("GET upload session status for " + thePath, conn, responseStream, conn.GetResponseHeaderForKey("Content-Type"), conn.ResponseCode);
						error = result.Error;
						return false;
					}

					string responseString = Encoding.UTF8.GetString(responseStream.ToArray());
					JToken json = JToken.Parse(responseString);
					log.Debug("upload session status for " + thePath + ": " + responseString);
					JArray nextExpectedRanges = json["nextExpectedRanges"] as JArray;
					if (nextExpectedRanges == null || nextExpectedRanges.Count == 0) {
						offset = length;
						return true;
					}
					string nextExpectedRangeString = nextExpectedRanges[0].Value<string>();
					int dashLoc = nextExpectedRangeString.IndexOf('-');
					string nextExpectedOffsetString = (dashLoc >= 0) ? nextExpectedRangeString.Substring(0, dashLoc) : nextExpectedRangeString;
					long offsetVal;
					// Values outside 0..length are rejected, so a bad status can't move the upload
					// outside the data window.
					if (!Int64.TryParse(nextExpectedOffsetString, out offsetVal) || offsetVal < 0 || offsetVal > length) {
						error = new FError(ErrorDomain, -1, "invalid nextExpectedRanges entry for " + thePath + ": " + nextExpectedRangeString);
						return false;
					}
					offset = offsetVal;
					return true;
				}
			} catch (Exception exc) {
				log.Debug(exc.ToString());
				error = new FError(ErrorDomain, -1, "get upload session status for " + thePath + ": " + exc.Message);
				return false;
			}
		}

		static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Given to each MSGraphRequest and MSGraphFolderLister that this class creates.
		/// </summary>
		private string _refreshToken;
		private bool _isSharePoint;
		private MSGraphDelegate _delegate;
	}
}
