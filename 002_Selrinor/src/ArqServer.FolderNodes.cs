/*
 * Builds JSON-ready dictionaries for a folder browser, summarizes stored activity errors, forwards
 * delegate callbacks and opens the database. The root and folder listings read the attached
 * volumes synchronously on the main queue. Every entry carries diskIdentifier, mountPoint,
 * relativePath, path, title, isDirectory and isReparsePoint, so a caller can pass an entry's
 * values back into FolderNodesJSON to descend one level. Failures come back as a null result, with
 * the reason in the ref FError.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using log4net;
using Newtonsoft.Json;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Selrinor
{
	public partial class ArqServer  : AgentDelegate, FenneDorConfigDelegate
	{
		/// <summary>
		/// Runs two queries inside one InDatabase call and writes the results to captured locals.
		/// It returns total, bySeverity and distinctBackupFolders; for example, rows (1,3) and
		/// (2,5) give bySeverity {"1":3,"2":5} and total 8.
		/// </summary>
		public Dictionary<string,object> ActivityErrorsSummaryForActivityUUID(string theActivityUUID, ref FError error) {
			Dictionary<string,object> ret = null;
			FError myError = null;
			_dbq.InDatabase((db) => {
				// Tally severity counts.
				Dictionary<string,object> bySeverity = new Dictionary<string, object>();
				long total = 0;
				using (ArqResultSet rs = db.ExecuteQuery("SELECT severity, COUNT(*) AS c FROM activity_errors WHERE activity_uuid = ? GROUP BY severity", new List<object> {
					theActivityUUID
				})) {
					if (rs == null) {
						myError = db.LastError();
						return;
					}
					while (rs.Next()) {
						int severity = rs.GetIntForColumn("severity");
						long count = rs.GetLongForColumn("c");
						// Severity becomes a string key so the map can be serialized as a JSON
						// object.
						bySeverity[severity.ToString()] = count;
						total += count;
					}
				}
				// Distinct folder count.
				long distinct = 0;
				using (ArqResultSet rs = db.ExecuteQuery("SELECT COUNT(DISTINCT backup_folder_uuid) AS c FROM activity_errors WHERE activity_uuid = ? AND backup_folder_uuid IS NOT NULL", new List<object> {
					theActivityUUID
				})) {
					// If this second query yields no result set or no row, the count stays 0 and
					// no error is reported.
					if (rs != null && rs.Next()) {
						distinct = rs.GetLongForColumn("c");
					}
				}
				ret = new Dictionary<string, object>();
				ret["total"] = total;
				ret["bySeverity"] = bySeverity;
				ret["distinctBackupFolders"] = distinct;
			});
			// ret stays null only when the first query returned no result set. The error is copied
			// out here because a lambda cannot capture a ref parameter.
			if (ret == null) {
				error = myError;
			}
			return ret;
		}

		public void AgentVolumeManagerVolumeWasAdded(Volume theVolume) {
			DispatchQueue.AssertOnMainThread();
		}

		public void BackupRunnerComputerRemovedFromSubscriptionForStorageLocation(StorageLocation theStorageLocation) {
			DispatchQueue.AssertOnMainThread();
			Delegate.ArqServerComputerRemovedFromSubscriptionForStorageLocation(theStorageLocation);
		}

		/// <summary>
		/// Lists attached local volumes first and then network volumes. Each entry is rooted at
		/// relativePath "/", and its path equals its mount point.
		/// </summary>
		public List<Dictionary<string, object>> RootFolderNodesJSON(ref FError error) {
			List<Dictionary<string, object>> ret = new List<Dictionary<string, object>>();
			List<Volume> attachedVolumes = null;
			DispatchQueue.GetMainQueue().ProcessSync(() => {
				attachedVolumes = VolumeManager.Shared.AttachedVolumes();
			});
			foreach (Volume attachedVolume in attachedVolumes) {
				Dictionary<string, object> dict = new Dictionary<string, object>();
				Dictionaries.SetIfNotNil(dict, "diskIdentifier", attachedVolume.DiskIdentifier);
				dict["mountPoint"] = attachedVolume.MountPoint;
				dict["relativePath"] = "/";
				dict["path"] = attachedVolume.MountPoint;
				dict["title"] = attachedVolume.VolumeName;
				dict["isDirectory"] = true;
				dict["isReparsePoint"] = false;
				ret.Add(dict);
			}
			// If listing the network volumes fails, the whole result is null and the local entries
			// already collected are dropped.
			List<NetworkVolume> networkVolumes = NetworkVolume.AllExisting(ref error);
			if (networkVolumes == null) {
				return null;
			}
			foreach (NetworkVolume networkVolume in networkVolumes) {
				Dictionary<string, object> dict = new Dictionary<string, object>();
				Dictionaries.SetIfNotNil(dict, "diskIdentifier", networkVolume.UNCPath);
				dict["mountPoint"] = networkVolume.UNCPath;
				dict["relativePath"] = "/";
				dict["path"] = networkVolume.UNCPath;
				// Only the display title uses backslashes, so "//srv/share" becomes "\\srv\share".
				// mountPoint and path keep the "//" form that FolderNodesJSON checks for.
				dict["title"] = networkVolume.UNCPath.Replace('/', '\\');
				dict["isDirectory"] = true;
				dict["isReparsePoint"] = false;
				ret.Add(dict);
			}
			return ret;
		}
		
		/// <summary>
		/// Lists one directory's children through one of two branches: an SMB listing for "//"
		/// paths, or a local listing for volume paths. The local branch can rebuild a missing path
		/// from the disk identifier and relative path.
		/// </summary>
		public List<Dictionary<string, object>> FolderNodesJSON(string theDiskIdentifier, string theMountPoint, string theRelativePath, string thePath, ref FError error) {
			List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
			
			// Network (UNC) paths arrive in forward-slash form ("//" prefix).
			if (thePath != null && thePath.StartsWith("//")) {
				List<NetworkVolume> networkVolumes = NetworkVolume.AllExisting(ref error);
				if (networkVolumes == null) {
					return null;
				}
				NetworkVolume matchingNV = null;
				foreach (NetworkVolume nv in networkVolumes) {
					// The share is found by an exact string match of its UNC path against
					// theMountPoint, not against thePath.
					if (nv.UNCPath.Equals(theMountPoint)) {
						matchingNV = nv;
						break;
					}
				}
				if (matchingNV == null) {
					error = new FError(GetErrorDomain(), 1, "network volume not found: " + theMountPoint);
					return null;
				}
				// Only fetch the password when one is stored.
				string password = null;
				if (matchingNV.HasPassword) {
					Secret secret = Secret.ExistingPasswordForUNCPath(matchingNV.UNCPath, ref error);
					if (secret == null) {
						return null;
					}
					password = secret.StringValue;
				}
				// Opens the share rooted at "/" with the stored username and the optional
				// password, then lists thePath inside it.
				UNCItemFS fs = UNCItemFS.New("smb", matchingNV.UNCPath, "/", matchingNV.Username, password, ref error);
				if (fs == null) {
					return null;
				}
				Dictionary<string, Item> itemsByName = fs.ItemsByNameInDirectory(thePath, (OpDelegate)null, ref error);
				if (itemsByName == null) {
					return null;
				}
				// These entries follow the dictionary's key order; only the local branch sorts its
				// results by title.
				foreach (string childName in itemsByName.Keys) {
					Item childItem = itemsByName[childName];
					string childRelative = Strings.GetStringByAppendingPathComponent(theRelativePath, childName);
					string childNormalizedPath = Strings.Slashed(thePath) + childName;
					Dictionary<string,object> dict = new Dictionary<string, object>();
					dict["diskIdentifier"] = theDiskIdentifier;
					dict["mountPoint"] = theMountPoint;
					dict["relativePath"] = childRelative;
					dict["path"] = childNormalizedPath;
					dict["title"] = childName;
					dict["isDirectory"] = childItem.IsDirectory;
					dict["isReparsePoint"] = false;
					items.Add(dict);
				}
			} else {
				// If caller only provided (diskIdentifier, relativePath), resolve the dir path locally.
				Volume matchingVolume = null;
				// With no path, the path is rebuilt as the mount point of the volume whose
				// identifier matches plus the relative path, for example mount "D:\" and "Photos"
				// giving D:\Photos.
				if (thePath == null) {
					if (theDiskIdentifier == null || theRelativePath == null) {
						error = new FError(GetErrorDomain(), -1, "invalid request: must provide either or disk identifier+relative path");
						return null;
					}
					List<Volume> mountedVolumes = null;
					DispatchQueue.GetMainQueue().ProcessSync(() => {
						mountedVolumes = VolumeManager.Shared.AttachedVolumes();
					});
					foreach (Volume volume in mountedVolumes) {
						if (theDiskIdentifier != null && theDiskIdentifier.Equals(volume.DiskIdentifier)) {
							matchingVolume = volume;
							break;
						}
					}
					if (matchingVolume == null) {
						error = new FError(GetErrorDomain(), -1, "volume not found: " + theDiskIdentifier);
						return null;
					} else {
						thePath = Strings.GetStringByAppendingPathComponent(matchingVolume.MountPoint, theRelativePath);
					}
				}
				// When the caller passed a path, it must still resolve to a known volume;
				// otherwise the lookup's error is returned.
				if (matchingVolume == null) {
					FError myError = null;
					DispatchQueue.GetMainQueue().ProcessSync(() => {
						matchingVolume = VolumeManager.Shared.VolumeForPath(thePath, ref myError);
					});
					if (matchingVolume == null) {
						error = myError;
						return null;
					}
				}
				// A failed directory listing is only logged. The method still returns an empty
				// list, even though error has been set by this call.
				List<string> paths = FileManager.SharedFileManager.GetContentsOfDirectory(thePath, ref error);
				if (paths == null) {
					log.Error(thePath + ": " + error.Description);
				} else {
					foreach (string s in paths) {
						string path = Strings.GetStringByAppendingPathComponent(thePath, s);
						bool isDirectory = false;
						bool isReparsePoint = false;
						bool isCloudReparse = false;
						FError statError = null;
						// A failed stat does not abort the listing. The entry is kept with false
						// flags and, if an error was given, an errorMessage.
						Stat st = FileManager.SharedFileManager.GetStat(path, ref statError);
						if (st != null) {
							isDirectory = st.IsDirectory();
							bool? reparseResult = st.IsReparsePoint(ref error);
							// Unlike a stat failure, a failed reparse-point query aborts the whole
							// listing with null.
							if (reparseResult == null) {
								return null;
							}
							isReparsePoint = (bool)reparseResult;
							if (isDirectory && isReparsePoint) {
								// Cloud tag is only checked for directories.
								uint tag;
								FError tagError = null;
								// A reparse tag that cannot be read is only logged, and
								// isCloudReparsePoint stays false.
								if (ReparsePoint.ReadReparseTag(path, out tag, ref tagError)) {
									isCloudReparse = ReparsePoint.IsCloudReparseTag(tag);
								} else if (tagError != null) {
									log.Debug("could not read reparse tag for " + path + ": " + tagError.Description);
								}
							}
						}
						Dictionary<string,object> dict = new Dictionary<string, object>();
						Dictionaries.SetIfNotNil(dict, "diskIdentifier", theDiskIdentifier);
						Dictionaries.SetIfNotNil(dict, "mountPoint", theMountPoint);
						dict["relativePath"] = Strings.GetStringByAppendingPathComponent(theRelativePath, s);
						dict["path"] = path;
						dict["title"] = s;
						if (st == null && statError != null) {
							dict["errorMessage"] = statError.Description;
						}
						dict["isDirectory"] = isDirectory;
						dict["isReparsePoint"] = isReparsePoint;
						dict["isCloudReparsePoint"] = isCloudReparse;
						items.Add(dict);
					}
				}
				// Sorts the local entries by title with culture-sensitive String.Compare.
				items.Sort((Dictionary<string, object> x, Dictionary<string, object> y) => {
					return String.Compare(x["title"] as string, y["title"] as string);
				});
			}
			return items;
		}

		public void FenneDorConfigDidChange(Dictionary<string, object> theJSON) {
			if (Delegate != null) {
				Delegate.FenneDorConfigDidChange(theJSON);
			}
		}

		/// <summary>
		/// Checks the license and then initializes the database. If the first attempt fails, it
		/// deletes the database file and its "-journal" file and tries exactly once more.
		/// </summary>
		private bool InitializeDB(ref FError error) {
			FError licError = null;
			ArqLicense license = ArqLicense.NewFromLocalFile(ref licError);
			if (license == null) {
				// A missing license with no error gets code -1, so it fails here. Only code -2
				// lets startup go on without a license.
				if (licError == null) {
					licError = new FError(GetErrorDomain(), -1,
						"unknown error reading license information");
				}
				if (licError.Code != -2) {
					error = licError;
					return false;
				}
			} else {
				FError vErr = null;
				// A license that is present must be compatible with this product version, or
				// initialization stops before the database is touched.
				if (!license.IsCompatibleWithProductVersion(ref vErr)) {
					error = vErr;
					return false;
				}
			}
			bool ret = DoInitializeDB(ref error);
			if (!ret) {
				// The queue from the failed attempt is disposed and cleared so the retry starts
				// without it.
				if (_dbq != null) {
					_dbq.Dispose();
					_dbq = null;
				}
				log.Debug("DoInitializeDB failed: " + (error == null? "" : error.ToString()));
				// Try deleting (the often empty/corrupt) db and recreating it.
				if (FileManager.SharedFileManager.ItemExistsAtPath(_dbPath)) {
					log.Debug("deleting db file " + _dbPath);
					// If a file cannot be deleted, there is no retry and the deletion error is
					// returned.
					if (!FileManager.SharedFileManager.RemoveItemAtPath(_dbPath, ref error)) {
						log.Debug("delete " + _dbPath + " failed: " + (error == null ? "" : error.ToString()));
						return false;
					}
				}
				string journalPath = _dbPath + "-journal";
				if (FileManager.SharedFileManager.ItemExistsAtPath(journalPath)) {
					log.Debug("deleting db journal file " + journalPath);
					if (!FileManager.SharedFileManager.RemoveItemAtPath(journalPath, ref error)) {
						log.Debug("delete journal file " + journalPath + " failed: " + (error == null ? "" : error.ToString()));
						return false;
					}
				}
				// The retry's result is final, whether it succeeds or fails.
				ret = DoInitializeDB(ref error);
			}
			return ret;
		}
	}
}
