/*
 * Gives SHA-1 and archive-id lookups over a GlacierPackSetDB opened for one storage location,
 * bucket and suffix. New runs Init, which opens the database. If that fails, it returns null with
 * the error set. The lookup methods forward their arguments and error to the database as they are.
 */
using System.Reflection;
using log4net;

namespace Selrinor
{
	public class GlacierPackSet
	{
		private StorageLocationFS _slfs;
		private string _computerUUID;
		private string _bucketUUID;
		private string _suffix;
		private GlacierPackSetDB _packSetDB = null;

		public static GlacierPackSet New(StorageLocationFS theSLFS, string theComputerUUID, string theBucketUUID, string theSuffix, ref FError error) {
			return new GlacierPackSet().Init(theSLFS, theComputerUUID, theBucketUUID, theSuffix, ref error);
		}

		/// <summary>
		/// Relies on a successful Init having set _packSetDB, so it is only valid on instances
		/// returned by New.
		/// </summary>
		public GlacierPackIndexEntry GlacierPackIndexEntryForSHA1(string theSHA1, ref FError error) {
			return _packSetDB.GlacierPackIndexEntryForSHA1(theSHA1, ref error);
		}

		public long? SizeOfGlacierPackWithArchiveId(string theArchiveId, ref FError error) {
			return this._packSetDB.SizeOfGlacierPackWithArchiveId(theArchiveId, ref error);
		}

		// MARK: Private
		private GlacierPackSet() {
		}

		private string GetErrorDomain() {
			return "GlacierPackSetErrorDomain";
		}

		private GlacierPackSet Init(StorageLocationFS theSLFS, string theComputerUUID, string theBucketUUID, string theSuffix, ref FError error) {
			this._slfs = theSLFS;
			this._computerUUID = theComputerUUID;
			this._bucketUUID = theBucketUUID;
			this._suffix = theSuffix;
			
			
			// The database is opened using the storage location's database id, the bucket UUID and
			// the suffix.
			this._packSetDB = GlacierPackSetDB.New(theSLFS.StorageLocationDbId, this._bucketUUID, this._suffix, ref error);
			if (this._packSetDB == null) {
				return null;
			}
			return this;
		}
		
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
