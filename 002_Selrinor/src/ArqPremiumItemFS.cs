/*
 * Serves ItemFS calls for one computer by handing reads, listings, item lookups, uploads and file
 * removals to a SelrinorPremiumStorage built from the constructor's password, computer serial and
 * region name. Every byte read runs through ContentsOfRange, which buffers the storage's output in
 * a MemoryStream; both ContentsOfFile overloads and ReadContentsOfRange sit on top of it. Access
 * is checked separately through ArqService, using the password and serial kept in fields. The
 * remaining members either succeed without contacting storage or set a -1 FError in this class's
 * domain and return null or false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using System.Reflection;

namespace Selrinor {
	public class ArqPremiumItemFS : ItemFS {
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger (MethodBase.GetCurrentMethod ().DeclaringType);

		/// <summary>
		/// Created once in the constructor and used by every member that touches stored data.
		/// </summary>
		private SelrinorPremiumStorage _arqPremiumStorage;
		/// <summary>
		/// Kept only for the status check in OAuthTokenIsvalidAtPath, where the password serves as
		/// the credential.
		/// </summary>
		private string _gcsCreds;
		private string _computerSerial;

		public ArqPremiumItemFS (string thePassword, string theComputerSerial, string theRegionName) {
			_gcsCreds = thePassword;
			_computerSerial = theComputerSerial;
			_arqPremiumStorage = new SelrinorPremiumStorage (thePassword, theComputerSerial, theRegionName);
		}

		public string GetErrorDomain () {
			return "ArqPremiumItemFSErrorDomain";
		}

		public bool? IsObjectLockEnabledForPath (String thePath, ref FError error) {
			return false;
		}

		public bool LockFileAtPath (String thePath, DateTime theLockUntilUtc, OpDelegate theOD, ref FError error) {
			error = new FError(GetErrorDomain(), -1, "object lock not available");
			return false;
		}

		/// <summary>
		/// Only an explicit "removed" status makes this return false, with the reason put in
		/// storageLocationError while error is left untouched. A null status means the call failed;
		/// it is logged and still answered with true, so an unreachable status service does not by
		/// itself stop the caller.
		/// </summary>
		public bool? OAuthTokenIsvalidAtPath (String thePath, ref FError storageLocationError, ref FError error) {
			ArqService agentService = new ArqService();
			FError ae = null;
			String status = agentService.CheckComputerStatus(_gcsCreds, _computerSerial, ref ae);
			if (status == null) {
				log.Error("checkComputerStatus error: " + (ae != null ? ae.Description : "unknown"));
				return true;
			}
			if (status.Equals ("removed")) {
				storageLocationError = new FError ("ArqPremiumItemFSErrorDomain", -26, "This computer has been removed from your Arq Premium subscription.");
				return false;
			}
			return true;
		}

		public byte[]  ContentsOfFile (String thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			return ContentsOfFile (thePath, true, theDTD, theOD, ref error);
		}
		/// <summary>
		/// Whole-file read: an offset and length of -1 are handed through ContentsOfRange to the
		/// storage unchanged.
		/// </summary>
		public byte[]  ContentsOfFile (String thePath, bool theRefreshItemIdCacheIfNotFound, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			return ContentsOfRange (-1, -1, thePath, theDTD, theOD, ref error);
		}

		/// <summary>
		/// The bytes are copied out with ToArray before the using block disposes the stream; on
		/// failure null is returned and error holds whatever the storage set.
		/// </summary>
		public byte[] ContentsOfRange(long offset, long length, String thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			using (MemoryStream stream = new MemoryStream()) {
				if (!_arqPremiumStorage.ContentsOfRangeOfFileAtPath(offset, length, thePath, stream, theDTD, theOD, ref error)) {
					return null;
				}
				return stream.ToArray();
			}
		}
		public Dictionary<string, Item>  ItemsByNameInDirectory (String thePath, OpDelegate theOD, ref FError error) {
			return _arqPremiumStorage.ItemsByName (thePath, theOD, ref error);
		}

		/// <summary>
		/// Asking for deleted items gives a -1 error and null; with the flag false this falls back
		/// to the plain listing.
		/// </summary>
		public Dictionary<string, Item> ItemsByNameInDirectory(string thePath, bool theIncludeDeletedItems, OpDelegate theOD, ref FError error) {
			if (theIncludeDeletedItems) {
				error = new FError(GetErrorDomain(), -1, "includeDeletedItems not supported for this storage type");
				return null;
			}
			return ItemsByNameInDirectory(thePath, theOD, ref error);
		}

		public byte[] ContentsOfFileWithGeneration(string thePath, string theGeneration, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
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

		public Item ItemAtPath (String thePath, OpDelegate theOD, ref FError error) {
			return  _arqPremiumStorage.ItemAtPath (thePath, theOD, ref error);
		}

		/// <summary>
		/// Reading into a separate array first means theOutputStream is truncated and rewritten
		/// only after a successful read, so on failure it keeps its earlier contents. After
		/// SetLength(0) and Write the position sits at the end of the new data, so callers must
		/// rewind before reading it.
		/// </summary>
		public bool ReadContentsOfRange (long offset, long length, String thePath, MemoryStream theOutputStream, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			byte[] buf = ContentsOfRange (offset, length, thePath, theDTD, theOD, ref error);
			if (buf == null) {
				return false;
			}
			theOutputStream.SetLength (0);
			theOutputStream.Write (buf, 0, buf.Length);
			return true;
		}

		/// <summary>
		/// Reports success without contacting storage, as do FreeBytesAtPath and ClearItemIdCache
		/// below.
		/// </summary>
		public bool RemoveDirectoryAtPath (String thePath, OpDelegate theOD, ref FError error) {
			return true;
		}
		/// <summary>
		/// theVersionIds is not passed on; removal is by path alone.
		/// </summary>
		public bool RemoveFileAtPath (String thePath, String theVersionIds, OpDelegate theOD, ref FError error) {
			return _arqPremiumStorage.RemoveFileAtPath (thePath, theOD, ref error);
		}

		/// <summary>
		/// Reports UInt64.MaxValue as free space for any path.
		/// </summary>
		public ulong? FreeBytesAtPath(String thePath, ref FError error) {
			return UInt64.MaxValue;
		}

		public bool ClearItemIdCache(ref FError error) {
			return true;
		}

		/// <summary>
		/// This and the five members after it are unavailable: each sets a -1 error in this domain
		/// and returns null or false, with any out tag set to 0.
		/// </summary>
		public List<string> ItemNamesInDirectory(string thePath, OpDelegate theOD, ref FError error) {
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

		public bool ReadReparseTagAtPath(String thePath, out uint outReparseTag, OpDelegate theOD, ref FError error) {
			outReparseTag = 0;
			error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
			return false;
		}

		public byte[] ReadReparsePointAtPath(String thePath, out uint outReparseTag, OpDelegate theOD, ref FError error) {
			outReparseTag = 0;
			error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
			return null;
		}

		public FileStream OpenPathForReading(String thePath, OpDelegate theOD, ref FError error) {
			error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
			return null;
		}

		/// <summary>
		/// Only the stream, offset, length, path and work buffer reach the storage; the
		/// description, storage class and lock date are dropped.
		/// </summary>
		public Item CreateFile(MemoryStream theStream, string theStreamDescription, long offset, long length, string thePath, string theStorageClass, DateTime? theLockUntilUtc, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			return _arqPremiumStorage.CreateFile (theStream, offset, length, thePath, theWorkBuffer, theDTD, theOD, ref error);
		}
	}
}
