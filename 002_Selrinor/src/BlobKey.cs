/*
 * Describes one stored blob by its 20-byte SHA-1, storage type, optional archive id, size and
 * upload date, key-stretch flag and compression type. The New factories turn a hex SHA-1 into
 * bytes and reject any value that is not 20 bytes long, returning null and setting the ref FError.
 * The constructors assign their arguments without checking them. ToJSON and the JToken constructor
 * convert to and from a JSON shape that uses the same keys, and optional keys are left out when
 * unset. Equality compares every field, with the SHA-1 compared byte by byte.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Reflection;
using log4net;
using System.Diagnostics;

namespace Selrinor
{
	public class BlobKey
	{
		private Arq5StorageType _storageType;
		private string _archiveId = null;
		private ulong _archiveSize = 0;
		private DateTime? _archiveUploadedDate = null;
		private byte[] _sha1Bytes = null;
		private bool _stretchEncryptionKey;
		private BlobKeyCompressionType _compressionType;

		public static string GetErrorDomain() {
			return "BlobKeyErrorDomain";
		}
			
		/// <summary>
		/// Builds a key whose storage type is fixed to Glacier; it goes through the constructor
		/// that always sets the stretch flag to false. If the hex parse fails, the error is
		/// whatever HexStringToByteArray put into the ref parameter.
		/// </summary>
		public static BlobKey New(string theSHA1, string theArchiveId, ulong theArchiveSize, DateTime? theArchiveUploadedDate, BlobKeyCompressionType theCompressionType, ref FError error) {
			byte[] sha1Bytes = Strings.HexStringToByteArray(theSHA1, ref error);
			if (sha1Bytes == null) {
				return null;
			}
			// Forty hex characters give 20 bytes and pass; thirty-eight give 19 and fail with code
			// -1 in BlobKeyErrorDomain.
			if (sha1Bytes.Length != 20) {
				error = new FError(BlobKey.GetErrorDomain(), -1, "invalid sha1 '" + theSHA1 + "' for BlobKey (must be 20 bytes)");
				return null;
			}
			return new BlobKey(sha1Bytes, Arq5StorageType.Glacier, theArchiveId, theArchiveSize, theArchiveUploadedDate, theCompressionType);
		}
			
		/// <summary>
		/// Builds a key with no archive details, so archive id, size and upload date keep their
		/// field defaults of null, 0 and null. Unlike the other factories, it logs each failure at
		/// debug level.
		/// </summary>
		public static BlobKey New(string theSHA1, Arq5StorageType theStorageType, bool theStretchEncryptionKey, BlobKeyCompressionType theCompressionType, ref FError error) {
			byte[] sha1Bytes = Strings.HexStringToByteArray(theSHA1, ref error);
			if (sha1Bytes == null) {
				log.Debug("HexStringToByteArray failed converting SHA1 to byte array: " + theSHA1);
				return null;
			}
			
			if (sha1Bytes.Length != 20) {
				log.Debug("sha1Bytes.Length != 20");
				error = new FError(BlobKey.GetErrorDomain(), -1, "invalid sha1 '" + theSHA1 + "' for BlobKey (must be 20 bytes)");
				return null;
			}
			return new BlobKey(sha1Bytes, theStorageType, theStretchEncryptionKey, theCompressionType);
		}
			
		/// <summary>
		/// Sets every field, including storage type and stretch flag. BlobKeyIO.Read uses this
		/// factory after decoding a stream.
		/// </summary>
		public static BlobKey New(Arq5StorageType theStorageType, string theArchiveId, ulong theArchiveSize, DateTime? theArchiveUploadedDate, string theSHA1, bool theStretchEncryptionKey, BlobKeyCompressionType theCompressionType, ref FError error) {
			byte[] sha1Bytes = Strings.HexStringToByteArray(theSHA1, ref error);
			if (sha1Bytes == null) {
				return null;
			}
			if (sha1Bytes.Length != 20) {
				error = new FError(BlobKey.GetErrorDomain(), -1, "invalid sha1 '" + theSHA1 + "' for BlobKey (must be 20 bytes)");
				return null;
			}
			return new BlobKey(theStorageType, theArchiveId, theArchiveSize, theArchiveUploadedDate, sha1Bytes, theStretchEncryptionKey, theCompressionType);
		}
			
		/// <summary>
		/// The copy is given the same _sha1Bytes array object rather than a new array, so the two
		/// keys share those bytes.
		/// </summary>
		public BlobKey MakeCopyWithStorageType(Arq5StorageType theStorageType) {
			return new BlobKey(theStorageType, _archiveId, _archiveSize, _archiveUploadedDate, _sha1Bytes, _stretchEncryptionKey, _compressionType);
		}
			
		/// <summary>
		/// The stretch flag is always set to false here, whatever the storage type is.
		/// </summary>
		public BlobKey(byte[] theSHA1Bytes, Arq5StorageType theStorageType, string theArchiveId, ulong theArchiveSize, DateTime? theArchiveUploadedDate, BlobKeyCompressionType theCompressionType) {
			this._storageType = theStorageType;
			this._archiveId = theArchiveId;
			this._archiveSize = theArchiveSize;
			this._archiveUploadedDate = theArchiveUploadedDate;
			this._sha1Bytes = theSHA1Bytes;
			this._stretchEncryptionKey = false;
			this._compressionType = theCompressionType;
		}
			
		/// <summary>
		/// The archive fields are not assigned here, so they keep the null/0/null values from their
		/// initializers.
		/// </summary>
		public BlobKey(byte[] theSHA1Bytes, Arq5StorageType theStorageType, bool theStretchEncryptionKey, BlobKeyCompressionType theCompressionType) {
			this._sha1Bytes = theSHA1Bytes;
			this._storageType = theStorageType;
			this._stretchEncryptionKey = theStretchEncryptionKey;
			this._compressionType = theCompressionType;
		}
			
		public BlobKey(Arq5StorageType theStorageType, string theArchiveId, ulong theArchiveSize, DateTime? theArchiveUploadedDate, byte[] theSHA1Bytes, bool theStretchEncryptionKey, BlobKeyCompressionType theCompressionType) {
			this._storageType = theStorageType;
			this._archiveId = theArchiveId;
			this._archiveSize = theArchiveSize;
			this._archiveUploadedDate = theArchiveUploadedDate;
			this._sha1Bytes = theSHA1Bytes;
			this._stretchEncryptionKey = theStretchEncryptionKey;
			this._compressionType = theCompressionType;
		}
		
		/// <summary>
		/// Any parse error for the sha1 hex is written to a discarded local, and no length check is
		/// made, so _sha1Bytes holds whatever HexStringToByteArray returned. Only archiveId and
		/// archiveUploadedDate are treated as optional keys.
		/// </summary>
		public BlobKey (JToken theJSON) {
			long storageTypeLong = theJSON["storageType"].Value<long>();
			this._storageType = (Arq5StorageType)storageTypeLong;
			if (theJSON["archiveId"] != null) {
				this._archiveId = theJSON["archiveId"].Value<string>();
			}
			this._archiveSize = theJSON["archiveSize"].Value<ulong>();
			if (theJSON["archiveUploadedDate"] != null) {
				this._archiveUploadedDate = Dates.UtcDateWithTimeIntervalSince1970(theJSON["archiveUploadedDate"].Value<double>());
			}
			FError dummy = null;
			this._sha1Bytes = Selrinor.Strings.HexStringToByteArray(theJSON["sha1"].Value<string>(), ref dummy);
			this._stretchEncryptionKey = theJSON["stretchEncryptionKey"].Value<bool>();
			
			long compressionTypeLong = theJSON["compressionType"].Value<long>();
			this._compressionType = (BlobKeyCompressionType)compressionTypeLong;
		}
			
		/// <summary>
		/// Re-encodes the stored bytes as a hex string on every access; it does not return the
		/// string that was first passed in.
		/// </summary>
		public string SHA1 {
			get {
				return Selrinor.Strings.HexStringWithBytes(_sha1Bytes);
			}
		}
			
		public bool StretchEncryptionKey {
			get {
				return _stretchEncryptionKey;
			}
		}
			
		public BlobKeyCompressionType CompressionType {
			get {
				return _compressionType;
			}
		}
			
		public Arq5StorageType StorageType {
			get {
				return _storageType;
			}
		}
			
		public string ArchiveId {
			get {
				return _archiveId;
			}
		}
			
		public ulong ArchiveSize {
			get {
				return _archiveSize;
			}
		}
			
		public DateTime? ArchiveUploadedDate {
			get {
				return _archiveUploadedDate;
			}
		}
			
		/// <summary>
		/// Enum fields are stored as enum values, not numbers. archiveId and archiveUploadedDate
		/// are left out when null, which matches the null checks in the JToken constructor.
		/// </summary>
		public Dictionary<string, object> ToJSON() {
			Dictionary<string, object> ret = new Dictionary<string, object>();
			ret.Add("storageType", this._storageType);
			if (_archiveId != null) {
				ret.Add("archiveId", _archiveId);
			}
			ret.Add("archiveSize", this._archiveSize);
			if (_archiveUploadedDate != null) {
				ret.Add("archiveUploadedDate", Dates.TimeIntervalSince1970(this._archiveUploadedDate.Value));
			}
			ret.Add("sha1", this.SHA1);
			ret.Add("stretchEncryptionKey", this._stretchEncryptionKey);
			ret.Add("compressionType", this._compressionType);
			return ret;
		}

		/// <summary>
		/// The SHA-1 bytes are checked first, so keys for different content fail fast.
		/// Object.Equals lets a null archive id or upload date equal another null.
		/// </summary>
		public override bool Equals(Object obj) {
			BlobKey him = obj as BlobKey;
			if (him == null) {
				return false;
			}
			if (this._sha1Bytes.Length != him._sha1Bytes.Length) {
				return false;
			}
			for (int i = 0; i < this._sha1Bytes.Length; i++) {
				if (this._sha1Bytes[i] != him._sha1Bytes[i]) {
					return false;
				}
			}
			return this._stretchEncryptionKey == him._stretchEncryptionKey
			&& this._storageType == him._storageType
			&& Object.Equals(this._archiveId, him._archiveId)
			&& this._archiveSize == him._archiveSize
			&& Object.Equals(this._archiveUploadedDate, him._archiveUploadedDate)
			&& this._compressionType == him._compressionType;
		}

		/// <summary>
		/// Only the first SHA-1 byte is used, giving at most 256 distinct hash values. This stays
		/// consistent with Equals because equal keys have identical bytes.
		/// </summary>
		public override int GetHashCode() {
			return this._sha1Bytes[0];
		}

		/// <summary>
		/// Only S3 and S3Glacier keys leave out the archive fields. Every other storage type value
		/// is printed with the label Glacier, together with its archive id, size and upload date.
		/// </summary>
		public override string ToString() {
			if (this._storageType == Arq5StorageType.S3 || this._storageType == Arq5StorageType.S3Glacier) {
				string storageTypeString = this._storageType == Arq5StorageType.S3 ? "S3" : "S3Glacier";
				return "<BlobKey sha1=" + this.SHA1 + ",type=" + storageTypeString + ",stretchedkey=" + (this._stretchEncryptionKey ? "true" : "false") + ",compression=" + this._compressionType.ToString() + ">";
			} else {
				return "<BlobKey sha1=" + this.SHA1 + ",type=Glacier,archiveId=" + this._archiveId + ",archiveSize=" + this._archiveSize + ",archiveUploadedDate=" + this._archiveUploadedDate + ",stretchedkey=" + (this._stretchEncryptionKey ? "true" : "false") + ",compression=" + this._compressionType.ToString() + ">";
			}
		}

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

	}
}
