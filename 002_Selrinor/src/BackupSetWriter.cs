/*
 * Writes a backup set's data blobs, folder trees and backup records to a StorageLocationFS, keeps
 * BackupSetDB rows in step with what is stored, and removes data that is no longer referenced.
 * PutBlob and PutTree turn content into a blob identifier by hashing it. They then look in the
 * database for an existing valid copy and may validate that copy against storage. When no usable
 * copy exists, they compress and encrypt the bytes and pass them to the backup folder's
 * PackSetWriter, or upload large blobs as standalone objects. PutBackupRecord commits that
 * folder's pending pack files before it uploads, records and caches the record.
 * DeleteUnreferencedData, DeleteBackupRecordWithRelativePath and DeleteBackupFolderIfEmpty remove
 * rows, stored objects and cached files, and tolerate objects that are already gone or held by an
 * object lock or retention policy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;
using log4net;

namespace Selrinor {
	/// <summary>
	/// Instances come only from New, because the constructor is private. One writer holds a
	/// PackSetWriter for each backup folder of the plan, so packed items from many PutBlob and
	/// PutTree calls build up in those writers until PutBackupRecord commits the folder's packs.
	/// </summary>
	public class BackupSetWriter {
        /// <summary>
        /// Number of unreferenced tree rows fetched and deleted per database query in
        /// DeleteUnreferencedData; a pass over 25,000 rows takes batches of 10,000, 10,000 and
        /// 5,000.
        /// </summary>
        private const int UNREFERENCED_TREE_BATCH_SIZE = 10000;
        /// <summary>
        /// Minimum gap between "so far" progress lines in the activity log while trees are deleted;
        /// 300 seconds is five minutes.
        /// </summary>
        private const double UNREFERENCED_TREE_PROGRESS_INTERVAL_SECONDS = 300;

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private StorageLocationFS _slfs;
		private BackupPlan _backupPlan;
		private KeySet _keySet;
		private Encryptor _encryptor;
		private BlobIdentifierType _blobIdentifierType;
		private BackupSetDB _backupSetDB;
		/// <summary>
		/// Filled once in Init from the plan's folder plans and keyed by BackupFolderUUID. A UUID
		/// that is not in the plan makes the dictionary indexers in PutBlob, PutTree and
		/// PutBackupRecord throw KeyNotFoundException instead of returning an FError.
		/// </summary>
		private Dictionary<string,PackSetWriter> _packSetWritersByBackupFolderUUID;
		/// <summary>
		/// When true, every blob or tree location found in the database is checked against storage
		/// before it is reused, and a failed check marks the row invalid and leads to a fresh
		/// write.
		/// </summary>
		private bool _validate;

		private Decryptor _decryptor;

		private BlobReader _blobReader;

		private BlobLocReader _blobLocReader;
		
		/// <summary>
		/// Init always returns the writer and never sets error, so this factory does not return
		/// null.
		/// </summary>
		public static BackupSetWriter New(StorageLocationFS theSLFS,
			BackupPlan theBackupPlan,
			KeySet theKeySet,
			Encryptor theEncryptor,
			Decryptor theDecryptor,
			BlobReader theBlobReader,
			BlobLocReader theBlobLocReader,
			BlobIdentifierType theBlobIdentifierType,
			long theMaxPackedItemLength,
			BackupSetDB theBackupSetDB,
			bool theValidate,
			ref FError error) {
			return new BackupSetWriter().Init(theSLFS, theBackupPlan, theKeySet, theEncryptor, theDecryptor,
				theBlobReader, theBlobLocReader, theBlobIdentifierType,
				theMaxPackedItemLength, theBackupSetDB, theValidate, ref error);
		}
		private BackupSetWriter() {
		}
		/// <summary>
		/// theMaxPackedItemLength is only logged here; the size limits that decide packing in
		/// PutBlob come from the PackSetWriter constants.
		/// </summary>
		private BackupSetWriter Init(StorageLocationFS theSLFS,
			BackupPlan theBackupPlan,
			KeySet theKeySet,
			Encryptor theEncryptor,
			Decryptor theDecryptor,
			BlobReader theBlobReader,
			BlobLocReader theBlobLocReader,
			BlobIdentifierType theBlobIdentifierType,
			long theMaxPackedItemLength,
			BackupSetDB theBackupSetDB,
			bool theValidate,
			ref FError error) {
			
			this._slfs = theSLFS;
			this._backupPlan = theBackupPlan;
			this._keySet = theKeySet;
			this._encryptor = theEncryptor;
			this._decryptor = theDecryptor;
			this._blobReader = theBlobReader;
			this._blobLocReader = theBlobLocReader;
			this._blobIdentifierType = theBlobIdentifierType;
			
			log.Info("suggested max packed item length: " + theMaxPackedItemLength.ToString());
			
			this._backupSetDB = theBackupSetDB;
			this._validate = theValidate;
			
			// Each folder gets its own PackSetWriter bound to that folder's blob storage class, so
			// blobs from different folders never share a pack.
			this._packSetWritersByBackupFolderUUID = new Dictionary<string,PackSetWriter>();
			foreach (BackupFolderPlan backupFolderPlan in theBackupPlan.BackupFolderPlansByUUID.Values) {
				PackSetWriter packSetWriter = new PackSetWriter(theBackupPlan.PlanUUID, backupFolderPlan.BackupFolderUUID, backupFolderPlan.BlobStorageClass,
					theSLFS, theBackupSetDB);
				this._packSetWritersByBackupFolderUUID[backupFolderPlan.BackupFolderUUID] = packSetWriter;
			}

			return this;
		}
		
		/// <summary>
		/// Domain used for every FError this class creates, alongside codes -1, -2 and -47.
		/// </summary>
		public string GetErrorDomain() {
			return "BackupSetWriterErrorDomain";
		}
		

		/// <summary>
		/// Returns the BlobLoc of the plaintext in theBufferSet.PlainTextBuffer, reusing a valid
		/// stored copy with the same identifier and storage class when one exists. outWasUploaded
		/// becomes true only when new bytes were handed to a pack or uploaded. On any failure, or
		/// when the op delegate asks to stop, it returns null with error set.
		/// </summary>
		public BlobLoc PutBlob(BufferSet theBufferSet,
			string blobDescription,
			long theLength,
			string theStorageClass,
			string theBackupFolderUUID,
			long? theObjectLockDays,
			long theObjectLockUpdateIntervalDays,
			MemoryStream theWorkBuffer,
			DataTransferDelegate theDTD,
			OpDelegate theOD,
			out bool outWasUploaded,
			ref FError error) {
			outWasUploaded = false;

			string blobIdentifier = null;
			MemoryStream encryptedCompressedBuffer = null;
			
			// The suffix is added before any encryption, so it is part of the description passed
			// to Encrypt and to every later log line.
			if (this._keySet != null) {
				blobDescription += " (encrypted)";
			}
			
			// With encryption version 1, the identifier is the hash of the encrypted, compressed
			// bytes, so compression and encryption must run first. In every other case the
			// plaintext is hashed, and compression waits until the bytes are actually needed.
			if (this._keySet != null && this._keySet.EncryptionVersion == 1) {
				Streams.SetLengthAndPositionToZero(theBufferSet.CompressedBuffer);
				if (!Streams.LZ4Deflate(theBufferSet.PlainTextBuffer, theBufferSet.CompressedBuffer, ref error)) {
					return null;
				}
				Streams.SetLengthAndPositionToZero(theBufferSet.EncryptedCompressedBuffer);
				if (!this._encryptor.Encrypt(theBufferSet.CompressedBuffer, blobDescription, 0, theBufferSet.CompressedBuffer.Length, true, theBufferSet.EncryptedCompressedBuffer, ref error)) {
					return null;
				}
				
				encryptedCompressedBuffer = theBufferSet.EncryptedCompressedBuffer;
				blobIdentifier = this.BlobIdentifierForBuffer(encryptedCompressedBuffer, ref error);
				if (blobIdentifier == null) {
					return null;
				}
			} else {
				blobIdentifier = this.BlobIdentifierForBuffer(theBufferSet.PlainTextBuffer, ref error);
				if (blobIdentifier == null) {
					return null;
				}
			}
			
			FError e2 = null;
			string itemChecksum = null;
			long newestValidPackedBlobDbId = 0;
			long newestValidUnpackedBlobDbId = 0;
			
			bool stretchEncryptionKey;
			
			// Packed copies are looked up first. A code of -2 in e2 is treated as "none found" and
			// leads on to the unpacked lookup; newestValidPackedBlobDbId is kept in case
			// validation later fails.
			BlobLoc blobLoc = this._backupSetDB.BlobLocForNewestValidPackedBlobWithBlobIdentifier(blobIdentifier, theStorageClass, out newestValidPackedBlobDbId, out stretchEncryptionKey, out _, ref e2);
			
			if (blobLoc == null) {
				// Any code other than -2 is a real database error and ends the put.
				if (e2.Code != -2) {
					error = e2;
					return null;
				}

				CompressionType? compressionType;
				bool? unpackedStretchEncryptionKey;
				long length;
				// The unpacked lookup also returns the stored length, the item checksum and the
				// row's db id; the checksum and db id are used by the validation and invalidation
				// below.
				string relativePath = this._backupSetDB.RelativePathForValidUnpackedBlobWithBlobIdentifier(blobIdentifier, theStorageClass, out length, out unpackedStretchEncryptionKey, out compressionType, out itemChecksum, out newestValidUnpackedBlobDbId, out _, ref e2);
				if (relativePath == null) {
					if (e2.Code != -2) {
						error = e2;
						return null;
					}
				} else if (!unpackedStretchEncryptionKey.HasValue || !compressionType.HasValue) {
					// the recorded length could be wrong if the tail end of a result was missed
					log.Debug("found blob " + blobIdentifier + " (" + relativePath + ") with unknown stretchEncryptionKey/compressionType; validating it");
					// Validation buffers are created lazily and left on the caller's BufferSet, so
					// later calls reuse them.
					if (theBufferSet.ValidationBufferSet == null) {
						log.Debug("creating validation buffer set");
						theBufferSet.ValidationBufferSet = new BufferSet();
					}
					// To check a row that lacks stretch or compression data, the bytes this writer
					// would upload are rebuilt. For version 1 they already exist from the hashing
					// step; otherwise they are compressed now, and encrypted too when an encryptor
					// is present.
					if (this._keySet == null || this._keySet.EncryptionVersion != 1) {
						Streams.SetLengthAndPositionToZero(theBufferSet.CompressedBuffer);
						if (!Streams.LZ4Deflate(theBufferSet.PlainTextBuffer, theBufferSet.CompressedBuffer, ref error)) {
							return null;
						}
						encryptedCompressedBuffer = theBufferSet.CompressedBuffer;

						if (this._encryptor != null) {
							Streams.SetLengthAndPositionToZero(theBufferSet.EncryptedCompressedBuffer);
							if (!this._encryptor.Encrypt(encryptedCompressedBuffer, blobDescription, 0, encryptedCompressedBuffer.Length, true, theBufferSet.EncryptedCompressedBuffer, ref error)) {
								return null;
							}
							encryptedCompressedBuffer = theBufferSet.EncryptedCompressedBuffer;
						}
					}
					
					// A length mismatch means the stored object cannot be this content as rebuilt,
					// so it is skipped without being marked invalid. For example, rebuilt bytes of
					// 1,024 against a row length of 1,000 lead to a fresh write below.
					if (encryptedCompressedBuffer.Length != length) {
						log.Debug("existing blob " + blobIdentifier + " (" + relativePath + ") length " + length.ToString() + " doesn't match expected length " + encryptedCompressedBuffer.Length.ToString() + "; ignoring");
						blobLoc = null;
					} else {
						// The location assumes a stretched key and LZ4, the same values this
						// writer records for new standalone uploads.
						blobLoc = new BlobLoc(blobIdentifier,
							false,
							false,
							relativePath,
							0,
							(ulong)encryptedCompressedBuffer.Length,
							true,
							CompressionType.kCompressionTypeLZ4
						);
						
						// On success, the row is updated with the stretch and compression values
						// of this location; on failure, the row is marked invalid so that later
						// lookups skip it.
						if (!ValidateBlobLoc(blobLoc, blobDescription, theBufferSet, theLength, theStorageClass, itemChecksum, theBufferSet.ValidationBufferSet, theOD, ref e2)) {
							log.Error("validation failed for blob " + blobIdentifier + " -- not reusing: " + e2.Description);
							blobLoc = null;
							if (!this._backupSetDB.SetValidForUnpackedBlobDbId(false, newestValidUnpackedBlobDbId, ref error)) {
								return null;
							}
						} else {
							// Update stretchEncryptionKey and compressionType
							if (!this._backupSetDB.UpdateUnpackedBlobWithDbId(newestValidUnpackedBlobDbId, blobLoc.StretchEncryptionKey, blobLoc.CompressionType, false, ref error)) {
								return null;
							}
						}
					}
				} else {
					// fix end
					blobLoc = new BlobLoc(blobIdentifier,
						false,
						false,
						relativePath,
						0,
						(ulong)length,
						unpackedStretchEncryptionKey.Value,
						compressionType.Value);
				}
			}
			
			// blobLoc is non-null here only when a packed or unpacked row was found and kept
			// above.
			if (blobLoc != null && this._validate) {
				if (theBufferSet.ValidationBufferSet == null) {
					log.Debug("creating validation buffer set");
					theBufferSet.ValidationBufferSet = new BufferSet();
				}
				if (!this.ValidateBlobLoc(blobLoc, blobDescription, theBufferSet, theLength, theStorageClass, itemChecksum, theBufferSet.ValidationBufferSet, theOD, ref e2)) {
					log.Error("validation failed for blob " + blobLoc + ": " + e2.Description);
					// The table to invalidate depends on which lookup produced the location; the
					// matching db id was captured during that lookup.
					if (blobLoc.IsPacked) {
						log.Info("replacing invalid packed object " + blobLoc);
						if (!this._backupSetDB.SetValidForPackedBlobDbId(false, newestValidPackedBlobDbId, ref error)) {
							return null;
						}
					} else {
						log.Info("replacing invalid unpacked object " + blobLoc);
						if (!this._backupSetDB.SetValidForUnpackedBlobDbId(false, newestValidUnpackedBlobDbId, ref error)) {
							return null;
						}
					}
					blobLoc = null;
				}
			}
			
			// No reusable copy exists at this point, so the bytes are written and outWasUploaded
			// is set.
			if (blobLoc == null) {
				// For version 1, encryptedCompressedBuffer already holds the bytes that were
				// hashed; every other case compresses again and, with an encryptor, encrypts.
				if (this._keySet == null || this._keySet.EncryptionVersion != 1) {
					Streams.SetLengthAndPositionToZero(theBufferSet.CompressedBuffer);
					if (!Streams.LZ4Deflate(theBufferSet.PlainTextBuffer, theBufferSet.CompressedBuffer, ref error)) {
						return null;
					}
					encryptedCompressedBuffer = theBufferSet.CompressedBuffer;

					if (this._encryptor != null) {
						Streams.SetLengthAndPositionToZero(theBufferSet.EncryptedCompressedBuffer);
						if (!this._encryptor.Encrypt(encryptedCompressedBuffer, blobDescription, 0, encryptedCompressedBuffer.Length, true, theBufferSet.EncryptedCompressedBuffer, ref error)) {
							return null;
						}
						encryptedCompressedBuffer = theBufferSet.EncryptedCompressedBuffer;
					}
				}

				// Lock expiry: with 30 lock days and an update interval of 7, lockedUntil is
				// UtcNow plus 37 × OBJECT_LOCK_SECONDS_PER_DAY seconds. When theObjectLockDays is
				// null, lockedUntil stays null.
				DateTime? lockedUntil = null;
				if (theObjectLockDays != null) {
					lockedUntil = DateTime.UtcNow.AddSeconds(((long)theObjectLockDays + theObjectLockUpdateIntervalDays) * BackupRunner.OBJECT_LOCK_SECONDS_PER_DAY);
				}
				
				// Routing uses theLength, the plaintext length given by the caller, not the
				// compressed size. Items up to PACK_SET_WRITER_MAX_PACKED_ITEM_SIZE go to a
				// regular pack, items up to the large limit go to a large pack, and anything
				// bigger becomes its own object.
				if (theLength <=
					PackSetWriter.PACK_SET_WRITER_MAX_PACKED_ITEM_SIZE) {
					
					// Add to pack.
					blobLoc = this._packSetWritersByBackupFolderUUID[theBackupFolderUUID].AddLZ4CompressedBlobWithBuffer(encryptedCompressedBuffer, false, blobIdentifier, lockedUntil, theWorkBuffer, theDTD, theOD, ref error);
					if (blobLoc == null) {
						return null;
					}
				} else if (theLength <= PackSetWriter.PACK_SET_WRITER_MAX_LARGE_PACKED_ITEM_SIZE) {
					blobLoc = this._packSetWritersByBackupFolderUUID[theBackupFolderUUID].AddLZ4CompressedBlobWithBuffer(encryptedCompressedBuffer, true, blobIdentifier, lockedUntil, theWorkBuffer, theDTD, theOD, ref error);
					if (blobLoc == null) {
						return null;
					}
				} else {
					// Each storage class name maps to its own objects directory. An unknown class
					// fails the put with code -1 before anything is written.
					string timestampDir = null;
					if (theStorageClass.Equals("STANDARD")) {
						timestampDir = BackupSetConstants.STANDARD_OBJECTS_DIR;
					} else if (theStorageClass.Equals("STANDARD_IA")) {
						timestampDir = BackupSetConstants.STANDARD_IA_OBJECTS_DIR;
					} else if (theStorageClass.Equals("ONEZONE_IA")) {
						timestampDir = BackupSetConstants.ONEZONE_IA_OBJECTS_DIR;
					} else if (theStorageClass.Equals("GLACIER")) {
						timestampDir = BackupSetConstants.GLACIER_OBJECTS_DIR;
					} else if (theStorageClass.Equals("GLACIER_IR")) {
						timestampDir = BackupSetConstants.GLACIER_IR_OBJECTS_DIR;
					} else if (theStorageClass.Equals("DEEP_ARCHIVE")) {
						timestampDir = BackupSetConstants.DEEP_ARCHIVE_OBJECTS_DIR;
					} else {
						error = new FError(this.GetErrorDomain(), -1, "unknown storage class: " + theStorageClass);
						return null;
					}
					
					// The path is built from the plan UUID, the class directory, the first two
					// characters of the identifier as a subdirectory, and then the rest of the
					// identifier. An identifier of length two or less would make Substring throw.
					string relativePath = "/" + this._backupPlan.PlanUUID + "/" + timestampDir + "/" + blobIdentifier.Substring(0,2) + "/" + blobIdentifier.Substring(2);
					Item item = this._slfs.CreateFile(encryptedCompressedBuffer,
						blobDescription,
						0,
						encryptedCompressedBuffer.Length,
						relativePath,
						theStorageClass,
						lockedUntil,
						theWorkBuffer,
						theDTD, theOD, ref error);
					if (item == null) {
						return null;
					}
					log.Debug("uploaded blob " + blobIdentifier + " (" + theStorageClass + ") for " + blobDescription + " to " + relativePath);
					
					// Standalone objects are always recorded with offset 0 and the full length of
					// the encrypted, compressed bytes.
					blobLoc = new BlobLoc(blobIdentifier,
						false, // isPacked
						false, // isLargePack
						relativePath,
						0,
						(ulong)encryptedCompressedBuffer.Length,
						true, // stretchEncryptionKey
						CompressionType.kCompressionTypeLZ4
					);
					
					// The row keeps the stored item's checksum and version ids, which later
					// validation and deletion read back.
					if (this._backupSetDB.InsertValidUnpackedBlobLoc(blobLoc, theStorageClass, item.Checksum, lockedUntil, item.VersionIds, ref error) == null) {
						return null;
					}
				}
				outWasUploaded = true;
			} else {
				log.Debug("repo already contains blob " + blobIdentifier + " (" + theStorageClass + ") for " + blobDescription);
			}
			
			// This check also runs after a successful write or reuse. A stop request still turns
			// the result into null, with error set by the delegate.
			if (theOD != null && !theOD.OpShouldContinue(ref error)) {
				return null;
			}
			return blobLoc;
		}
		
		/// <summary>
		/// Serializes theTree into PlainTextBuffer and identifies it by the hash of the plaintext,
		/// salted when an encryptor exists. The tree row is reused when one is found and, if
		/// enabled, passes validation. New trees always go into the folder's pack through
		/// AddLZ4CompressedTree and are never uploaded as standalone objects.
		/// </summary>
		public BlobLoc PutTree(Tree theTree, string treeDescription, string theBackupFolderUUID, long? theObjectLockDays, long theObjectLockUpdateIntervalDays, BufferSet theBufferSet, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			if (theTree == null) {
				error = new FError(this.GetErrorDomain(), -1, "tree can't be nil");
				return null;
			}
			Streams.SetLengthAndPositionToZero(theBufferSet.PlainTextBuffer);
			if (!theTree.WriteToStream(theBufferSet.PlainTextBuffer, ref error)) {
				return null;
			}
			string blobIdentifier = this.BlobIdentifierForBuffer(theBufferSet.PlainTextBuffer, ref error);
			if (blobIdentifier == null) {
				return null;
			}
			
			FError dbError = null;
			// When no tree row exists, dbError comes back with code -2.
			BlobLoc blobLoc = this._backupSetDB.BlobLocForNewestValidTreeWithBlobIdentifier(blobIdentifier, ref dbError);
			if (blobLoc != null && this._validate) {
				if (theBufferSet.ValidationBufferSet == null) {
					log.Debug("creating validation buffer set");
					theBufferSet.ValidationBufferSet = new BufferSet();
				}
				// Validation reads the stored tree back and compares it with theTree through
				// Equals, rather than comparing a checksum.
				Tree validationTree = this._blobLocReader.TreeWithBlobLoc(blobLoc, theBufferSet.ValidationBufferSet, theOD, ref dbError);
				bool blobLocOK = false;
				if (validationTree == null) {
					log.Debug("failed to rad existing tree " + blobLoc + ": " + dbError.Description);
				} else if (!validationTree.Equals(theTree)) {
					log.Debug("existing Tree doesn't match: " + blobLoc);
				} else {
					blobLocOK = true;
				}
				
				if (!blobLocOK) {
					log.Info("replacing invalid tree " + blobLoc);
					// A failure to mark the row invalid is only logged; the tree is written again
					// either way.
					if (!this._backupSetDB.SetValidForTreeWithBlobLoc(false, blobLoc, ref dbError)) {
						log.Error("error setting tree valid=false: " + dbError.Description);
					}
					blobLoc = null;
					// Replacing dbError with a -2 error makes the check below treat the rejected
					// tree as not found, so a fresh copy is written.
					dbError = new FError(this.GetErrorDomain(), -2, "no valid tree found");
				}
			}
			
			if (blobLoc == null) {
				if (dbError.Code != -2) {
					error = dbError;
					return null;
				}
				// Unlike PutBlob, trees are always compressed here and encrypted whenever an
				// encryptor exists, whatever the encryption version.
				Streams.SetLengthAndPositionToZero(theBufferSet.CompressedBuffer);
				if (!Streams.LZ4Deflate(theBufferSet.PlainTextBuffer, theBufferSet.CompressedBuffer, ref error)) {
					return null;
				}
				MemoryStream encryptedCompressedBuffer = theBufferSet.CompressedBuffer;

				if (this._encryptor != null) {
					Streams.SetLengthAndPositionToZero(theBufferSet.EncryptedCompressedBuffer);
					if (!this._encryptor.Encrypt(encryptedCompressedBuffer, treeDescription, 0, encryptedCompressedBuffer.Length, true, theBufferSet.EncryptedCompressedBuffer, ref error)) {
						return null;
					}
					encryptedCompressedBuffer = theBufferSet.EncryptedCompressedBuffer;
				}
				
				PackSetWriter packSetWriter = this._packSetWritersByBackupFolderUUID[theBackupFolderUUID];
				DateTime? lockedUntil = null;
				if (theObjectLockDays != null) {
					lockedUntil = DateTime.UtcNow.AddSeconds(((long)theObjectLockDays + theObjectLockUpdateIntervalDays) * BackupRunner.OBJECT_LOCK_SECONDS_PER_DAY);
				}
				blobLoc = packSetWriter.AddLZ4CompressedTree(theTree, treeDescription, encryptedCompressedBuffer, blobIdentifier, lockedUntil, theWorkBuffer, theDTD, theOD, ref error);
			}
			
			if (theOD != null && !theOD.OpShouldContinue(ref error)) {
				return null;
			}
			return blobLoc;
		}
		
		/// <summary>
		/// Commits the folder's packs, serializes the record to JSON, compresses and encrypts it,
		/// uploads it at the record's relative path, inserts its row and writes a local cached
		/// copy. The first failure returns false with error set, and the steps already done are not
		/// undone.
		/// </summary>
		public bool PutBackupRecord(BackupRecord theBackupRecord, long? theObjectLockDays, long theObjectLockUpdateIntervalDays, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			DateTime? lockedUntil = null;
			if (theObjectLockDays != null) {
				lockedUntil = DateTime.UtcNow.AddSeconds(((long)theObjectLockDays + theObjectLockUpdateIntervalDays) * BackupRunner.OBJECT_LOCK_SECONDS_PER_DAY);
			}

			// The record's folder selects the PackSetWriter, whose pending packs are committed
			// with the same lock expiry before the record itself is uploaded.
			if (!this._packSetWritersByBackupFolderUUID[theBackupRecord.BackupFolderUUID].CommitPackFiles(theWorkBuffer, lockedUntil, theDTD, theOD, ref error)) {
				return false;
			}
			
			var data = JSONSerialization.DataWithObject(theBackupRecord.ToJSON(), ref error);
			if (data == null) {
				return false;
			}

			// encrypt
			using (BufferSet bufferSet = new BufferSet()) {
				// A private BufferSet is used and disposed, so the caller's buffers are left
				// untouched.
				bufferSet.PlainTextBuffer.Write(data, 0, data.Length);
				if (!Streams.LZ4Deflate(bufferSet.PlainTextBuffer, bufferSet.CompressedBuffer, ref error)) {
					return false;
				}
				MemoryStream encryptedCompressedBuffer = bufferSet.CompressedBuffer;

				if (this._encryptor != null) {
					Streams.SetLengthAndPositionToZero(bufferSet.EncryptedCompressedBuffer);
					if (!this._encryptor.Encrypt(encryptedCompressedBuffer, "backup record", 0, encryptedCompressedBuffer.Length, true, bufferSet.EncryptedCompressedBuffer, ref error)) {
						return false;
					}
					encryptedCompressedBuffer = bufferSet.EncryptedCompressedBuffer;
				}

				// The storage class argument is null for records, unlike blob uploads, which pass
				// the folder's class.
				Item item = this._slfs.CreateFile("backup record", encryptedCompressedBuffer.ToArray(), theBackupRecord.RelativePath(), null, lockedUntil, theWorkBuffer, theDTD, theOD, ref error);
				if (item == null) {
					return false;
				}

				if (this._backupSetDB.InsertBackupRecord(theBackupRecord, item.Checksum, ref error) == null) {
					return false;
				}

				// The cache path comes from the relative path, the plan's storage location db id
				// and the plan UUID; StorageLocationDbId.Value throws if the plan has no id.
				string cachedPath = this.PathForCachedFileWithRelativePath(theBackupRecord.RelativePath());
				if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(cachedPath, ref error)) {
					return false;
				}
				// The cached copy is written atomically in its own parent directory and holds the
				// same encrypted bytes that were uploaded.
				if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(cachedPath), encryptedCompressedBuffer.ToArray(), "backup record", cachedPath, ref error)) {
					return false;
				}
	        }
			
			return true;
		}
		
		/// <summary>
		/// Deletes in this order: database row, stored object, cached file. A missing row (code -2)
		/// does not stop the stored object from being removed.
		/// </summary>
		public bool DeleteBackupRecordWithRelativePath(string theRelativePath, OpDelegate theOD, ref FError error) {
			log.Debug("deleting backup record: " + theRelativePath);
			
			FError dbErr = null;
			if (!this._backupSetDB.DeleteBackupRecordWithRelativePath(theRelativePath, ref dbErr) && dbErr.Code != -2) {
				error = dbErr;
				return false;
			}
			
			// dbErr is reused from the database step and overwritten by this call on failure.
			if (!this._slfs.RemoveFileAtRelativePath(theRelativePath, null, theOD, ref dbErr)) {
				int httpStatusCode = dbErr.UserInfo.GetInt("HTTPStatusCode");
				
				// If the folder listing was deleted without deleting the referencing row first, RemoveFileAtRelativePath() will return S3 bad requet
				if (dbErr.Code == -2) {
					// An object that is already gone counts as removed.
					log.Debug("remove " + theRelativePath + ": not found");
				} else if ((this._backupPlan.ObjectLockDays != null) &&
					dbErr != null &&
					dbErr.IsErrorWithDomainAndCode(S3ServiceConstants.ErrorDomain, SelrinorErrorCode.HTTPErrorResult) &&
					(httpStatusCode == 403 || httpStatusCode == 400)) {
					// Error unlocking/deleting object from storage service
					log.Info("remove backup record " + theRelativePath + ": access denied (object lock enabled)");
				} else if ((this._backupPlan.ObjectLockDays != null) &&
					dbErr != null &&
					dbErr.IsErrorWithDomainAndCode(GoogleCloudStorageConstants.ErrorDomain, -12)) {
					log.Info("remove backup record " + theRelativePath + ": access denied (GCS retention policy enabled)");
				} else {
					// When the plan has object lock days, an S3 HTTP error result with status 403
					// or 400, or a Google Cloud Storage error with code -12, is logged and treated
					// as success; any other error fails the delete.
					error = dbErr;
					return false;
				}
			}
			// Reached after a removal or a tolerated failure, so the cached copy goes even when
			// the stored object is kept by a lock.
			RemoveCachedFileWithRelativePath(theRelativePath);

			return true;
		}

        /// <summary>
        /// Writes the total line only when at least one tree was removed. "N0" adds group
        /// separators, so 12345 prints as "12,345" in an English culture.
        /// </summary>
        private void LogUnreferencedTreesRemoved(ActivityLogger theActivityLogger, ulong theCount) {
            if (theCount > 0) {
                theActivityLogger?.WriteLine("Removing unreferenced data: removed " + theCount.ToString("N0") + " unreferenced folder listings");
            }
        }

		/// <summary>
		/// Works in a fixed order: tree rows, packed blob rows, pack files with their index files,
		/// then unpacked blobs. A hard error or a stop request returns false at once and leaves the
		/// later stages undone.
		/// </summary>
		public bool DeleteUnreferencedData(bool theDeleteUnknownObjects, ActivityLogger theActivityLogger, OpDelegate theOD, ref FError error) {
            FError dbError = null;

			// Delete unreferenced trees in batches, repeating passes until a pass deletes none.
            long cursor = long.MaxValue;
            // totalDeleted counts the current pass and resets when a new pass starts; totalTrees
            // counts across all passes for the activity log.
            ulong totalDeleted = 0;
            ulong totalTrees = 0; // for the periodic progress log
            DateTime progressLastLogged = DateTime.UtcNow;
            while (true) {
                // The stop check runs before every batch, and the count removed so far is still
                // logged on the way out.
                if (theOD != null && !theOD.OpShouldContinue(ref error)) {
                    this.LogUnreferencedTreesRemoved(theActivityLogger, totalTrees);
                    return false;
                }
                long maxScannedId;
                List<BlobLoc> batch = this._backupSetDB.UnreferencedTreeBlobLocs(
                    cursor, UNREFERENCED_TREE_BATCH_SIZE, out maxScannedId, ref error);
                if (batch == null) {
                    this.LogUnreferencedTreesRemoved(theActivityLogger, totalTrees);
                    return false;
                }
                // Example: pass one deletes 25,000 trees, then gets an empty batch and restarts
                // from long.MaxValue; pass two finds nothing, so the loop breaks.
                if (batch.Count == 0) {
                    if (totalDeleted == 0) {
                        break;
                    }
                    log.Info("unreferenced tree pass deleted " + totalDeleted.ToString() + " tree(s); starting another pass");
                    cursor = long.MaxValue;
                    totalDeleted = 0;
                    continue;
                }
                log.Debug("deleting " + batch.Count.ToString() + " unreferenced tree BlobLoc(s)");
                foreach (BlobLoc blobLoc in batch) {
                    if (!this._backupSetDB.DeleteTreeWithBlobLoc(blobLoc, ref error)) {
                        this.LogUnreferencedTreesRemoved(theActivityLogger, totalTrees);
                        return false;
                    }
                }
				// Deleted rows are not fetched again, so advancing the cursor only skips rows that
				// were already scanned in this pass.
				cursor = maxScannedId;
                totalDeleted += (ulong)batch.Count;
				totalTrees += (ulong)batch.Count;

                // Emit periodic progress so the log isn't silent during large removals.
                if ((DateTime.UtcNow - progressLastLogged).TotalSeconds > UNREFERENCED_TREE_PROGRESS_INTERVAL_SECONDS) {
                    theActivityLogger?.WriteLine("Removing unreferenced data: removed " + totalTrees.ToString("N0") + " unreferenced folder listings so far");
                    progressLastLogged = DateTime.UtcNow;
                }
			}
            this.LogUnreferencedTreesRemoved(theActivityLogger, totalTrees);
			
			// packed blobs
			if (!this._backupSetDB.DeleteUnreferencedPackedBlobs(ref error)) {
				return false;
			}
			
			// pack sets
			List<Dictionary<string,string>> packFilesData = this._backupSetDB.UnreferencedPackFilesWithIncludeUnknown(theDeleteUnknownObjects, ref error);
			if (packFilesData == null) {
				return false;
			}
			if (packFilesData.Count > 0) {
				theActivityLogger?.WriteLine("Removing unreferenced data: deleting " + packFilesData.Count.ToString() + " unreferenced pack file(s)");
			}
			foreach (Dictionary<string,string> packFileData in packFilesData) {
				if (theOD != null && !theOD.OpShouldContinue(ref error)) {
					return false;
				}
				string relativePath = packFileData["relativePath"];
				string versionIds = packFileData["versionIds"];
				// Each pack's row is deleted before its stored object. A removal failure that is
				// not tolerated returns false with the row already gone.
				if (!this._backupSetDB.DeletePackFileWithRelativePath(relativePath, ref error)) {
					return false;
				}

				// The recorded version ids are passed along with the path. The not-found and lock
				// cases below are tolerated as in DeleteBackupRecordWithRelativePath.
				if (!this._slfs.RemoveFileAtRelativePath(relativePath, versionIds, theOD, ref dbError)) {
					log.Debug("remove pack file " + relativePath + " failed: " + dbError?.ToString());
					int httpStatusCode = dbError.UserInfo.GetInt("HTTPStatusCode");

					// If upload of pack timed out then this file doesn't exist
					if (dbError.Code == -2) {
						log.Debug("remove " + relativePath + ": not found");
					} else if ((this._backupPlan.ObjectLockDays != null) &&
						dbError != null &&
						dbError.IsErrorWithDomainAndCode(S3ServiceConstants.ErrorDomain, SelrinorErrorCode.HTTPErrorResult) &&
						(httpStatusCode == 403 || httpStatusCode == 400)) {
						// Error unlocking/deleting object from storage service
						log.Info("remove pack file " + relativePath + ": access denied (object lock enabled)");
					} else if ((this._backupPlan.ObjectLockDays != null) &&
						dbError != null &&
						dbError.IsErrorWithDomainAndCode(GoogleCloudStorageConstants.ErrorDomain, -12)) {
						log.Info("remove pack file " + relativePath + ": access denied (GCS retention policy enabled)");
					} else {
						error = dbError;
						return false;
					}
				}
				RemoveCachedFileWithRelativePath(relativePath);

				// And the *.index file.
				if (relativePath.EndsWith(".pack")) {
					string indexRelativePath = relativePath.Substring(0, relativePath.Length - ".pack".Length) + ".index";
					if (!this._slfs.RemoveFileAtRelativePath(indexRelativePath, null, theOD, ref dbError)) {
						log.Info("failed to delete pack index " + indexRelativePath + ": " + dbError.Description);
					}
					RemoveCachedFileWithRelativePath(indexRelativePath);
				}
			}
			
			// unpacked blobs
			List<Dictionary<string,string>> unreferencedUnpackedBlobsData = this._backupSetDB.UnreferencedUnpackedBlobsWithIncludeUnknown(theDeleteUnknownObjects, ref error);
			if (unreferencedUnpackedBlobsData == null) {
				return false;
			}
			foreach (Dictionary<string,string> unpackedBlobData in unreferencedUnpackedBlobsData) {
				if (theOD != null && !theOD.OpShouldContinue(ref error)) {
					return false;
				}
				string relativePath = unpackedBlobData["relativePath"];
				string versionIds = unpackedBlobData["versionIds"];
				// Each row is marked invalid before its object is touched. After a removal or a
				// not-found result the row is deleted; after a tolerated lock denial it is set
				// valid again; after any other error it is left invalid.
				if (!this._backupSetDB.SetValidForUnpackedBlobWithRelativePath(false, relativePath, ref error)) {
					return false;
				}
				if (!this._slfs.RemoveFileAtRelativePath(relativePath, versionIds, theOD, ref dbError)) {
					int httpStatusCode = dbError.UserInfo.GetInt("HTTPStatusCode");
					
					// If upload timed out then this file doesn't exist
					if (dbError.Code == -2) {
						log.Debug("remove " + relativePath + ": not found");
						// The object is already gone, so its row goes as after a removal.
						if (!this._backupSetDB.DeleteUnpackedBlobWithRelativePath(relativePath, ref error)) {
							return false;
						}
						continue;
					} else if ((this._backupPlan.ObjectLockDays != null) &&
						dbError != null &&
						dbError.IsErrorWithDomainAndCode(S3ServiceConstants.ErrorDomain, SelrinorErrorCode.HTTPErrorResult) &&
						(httpStatusCode == 403 || httpStatusCode == 400)) {
						// Error unlocking/deleting object from storage service
						log.Info("remove unpacked blob " + relativePath + ": access denied (object lock enabled)");
					} else if ((this._backupPlan.ObjectLockDays != null) &&
						dbError != null &&
						dbError.IsErrorWithDomainAndCode(GoogleCloudStorageConstants.ErrorDomain, -12)) {
						log.Info("remove unpacked blob " + relativePath + ": access denied (GCS retention policy enabled)");
						// For a Google Cloud Storage retention denial, the retain-until time is
						// read from the error text and saved as the blob's locked_until. A failed
						// save is only logged.
						DateTime? retainUntil = RetainUntilUtcFromGCSRetentionError(dbError);
						if (retainUntil.HasValue) {
							FError e = null;
							if (!this._backupSetDB.UpdateLockedUntilForUnpackedBlobWithRelativePath(relativePath, retainUntil.Value, ref e)) {
								log.Info("failed to update locked_until for unpacked blob " + relativePath + ": " + (e != null ? e.Description : "(no error info)"));
							}
						}
					} else {
						error = dbError;
						return false;
					}
					// The object still exists under a lock, so its row is restored to valid.
					if (!this._backupSetDB.SetValidForUnpackedBlobWithRelativePath(true, relativePath, ref error)) {
						return false;
					}
				} else {
					if (!this._backupSetDB.DeleteUnpackedBlobWithRelativePath(relativePath, ref error)) {
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Captures an ISO 8601 timestamp that follows "until ": seconds, optional fractional
		/// seconds, then either Z or a numeric offset with or without a colon.
		/// </summary>
		private static readonly System.Text.RegularExpressions.Regex _gcsRetainUntilRegex = new System.Text.RegularExpressions.Regex(
			"until (\\d{4}-\\d{2}-\\d{2}T\\d{2}:\\d{2}:\\d{2}(?:\\.\\d+)?(?:Z|[+-]\\d{2}:?\\d{2}))",
			System.Text.RegularExpressions.RegexOptions.Compiled);

		/// <summary>
		/// Returns null when the error or its description is missing, when the pattern does not
		/// match, or when the captured text fails to parse. A timestamp without a zone is read as
		/// UTC, and the result is adjusted to UTC.
		/// </summary>
		private static DateTime? RetainUntilUtcFromGCSRetentionError(FError theError) {
			string desc = theError != null ? theError.Description : null;
			if (desc == null) {
				return null;
			}
			var m = _gcsRetainUntilRegex.Match(desc);
			if (!m.Success || m.Groups.Count < 2) {
				return null;
			}
			DateTime parsed;
			if (!DateTime.TryParse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture,
				System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
				out parsed)) {
				return null;
			}
			return parsed;
		}
		
		// returns the new total stored bytes (in the backupset, not necessarily what's on the remote SLFS)
		public long? TotalStoredBytes(ref FError error) {
			// The total comes from the database, not from listing storage.
			return this._backupSetDB.TotalStoredBytes(ref error);
		}
		
		// returns true if backup folder deleted, false if not, or nil if error
		public bool? DeleteBackupFolderIfEmpty(string theBackupFolderUUID, OpDelegate theOD, ref FError error) {
			// Any backup record row for the folder blocks deletion and returns false; a null list
			// means a database error and returns null.
			List<String> backupRecordRelativePaths = this._backupSetDB.ReverseChronoBackupRecordRelativePathsForBackupFolderUUID(theBackupFolderUUID, true, ref error);
			if (backupRecordRelativePaths == null) {
				return null;
			}
			
			if (backupRecordRelativePaths.Count > 0) {
				log.Info("found backup records for " + theBackupFolderUUID + " in the database; not attempting to delete the folder");

				return false;
			}
			
			// delete any empty folders found in backuprecords folder
			string backupRecordDirPath = "/" + this._backupPlan.PlanUUID + "/backupfolders/" + theBackupFolderUUID + "/backuprecords";
			Dictionary<string,Item> itemsByName = this._slfs.ItemsByName(backupRecordDirPath, theOD, ref error);
			if (itemsByName == null) {
				return null;
			}
			// The set starts with every entry name, and only empty subdirectories are removed from
			// it. The folder is deleted only when the set ends up empty. A ".DS_Store" file is
			// removed from storage but stays in the set, so it blocks deletion for this run, and
			// so does any non-empty subdirectory.
			HashSet<string> unusedBRDateDirNames = new HashSet<string>(itemsByName.Keys);
			foreach (string fn in itemsByName.Keys) {
				string fullPath = Strings.GetStringByAppendingPathComponent(backupRecordDirPath, fn);
				Item item = itemsByName[fn];
				if (!item.IsDirectory) {
					// this shouldn't happen
					if (fn.Equals(".DS_Store")) {
						// A failure to remove ".DS_Store" is only logged, and the scan goes on.
						if (!this._slfs.RemoveFileAtRelativePath(fullPath, null, theOD, ref error)) {
							log.Info("failed to delete " + fullPath + ": " + error.Description);
						}
					} else {
						// Any other plain file fails the whole call with code -1.
						error = new FError(this.GetErrorDomain(), -1, "unexpected file " + fullPath);
						return null;
					}
				} else {
					Dictionary<string,Item> itemsByName2 = this._slfs.ItemsByName(fullPath, theOD, ref error);
					if (itemsByName2 == null) {
						return null;
					}
					if (itemsByName2.Count == 0) {
						// The name leaves the set before the removal is tried, so an empty
						// subdirectory counts as gone even if its removal fails and is only
						// logged.
						unusedBRDateDirNames.Remove(fn);
						if (!this._slfs.RemoveDirectoryAtRelativePath(fullPath, theOD, ref error)) {
							log.Info("failed to delete unused backup folder " + fullPath + ": " + error.Description);
						}
					}
				}
			}
			
			bool folderDeleted = false;
			// An empty listing also reaches this branch, so a backuprecords directory with no
			// entries is removed as well.
			if (unusedBRDateDirNames.Count == 0) {
				if (!this._slfs.RemoveDirectoryAtRelativePath(backupRecordDirPath, theOD, ref error)) {
					return null;
				}
				
				// You probably wouldn't delete backup folders very often, so in the interest of keeping the cost down
				// we won't check to see if these have gone missing yet.
				string itemPath = "/" + this._backupPlan.PlanUUID + "/backupfolders/" + theBackupFolderUUID + "/backupfolder.json";
				// Failures removing backupfolder.json or the folder directory are only logged at
				// debug level, and folderDeleted is still set to true.
				if (!this._slfs.RemoveFileAtRelativePath(itemPath, null, theOD, ref error)) {
					// probably did not exist
					log.Debug("failed to delete " + itemPath + ": " + error.Description);
				}
				string itemPath2 = "/" + this._backupPlan.PlanUUID + "/backupfolders/" + theBackupFolderUUID;
				if (!this._slfs.RemoveDirectoryAtRelativePath(itemPath2, theOD, ref error)) {
					// fine if dir wasn't there
					log.Debug("failed to delete " + itemPath2 + ": " + error.Description);
				}
				
				log.Info("deleted empty backup folder " + itemPath2);
				folderDeleted = true;
			}
			return folderDeleted;
		}
		
		/// <summary>
		/// Rewinds the buffer and hashes all of it, with the encryptor's blob id salt fed in first
		/// when one exists, so the same content gives different identifiers under different salts.
		/// SHA256 reads in 4096-byte chunks and SHA1 in 65536-byte chunks: 10,000 bytes with SHA256
		/// means two full chunks and then a 1,808-byte remainder. The buffer's position is left at
		/// its end.
		/// </summary>
		private string BlobIdentifierForBuffer(MemoryStream theBuffer, ref FError error) {
			theBuffer.Position = 0;
			if (this._blobIdentifierType == BlobIdentifierType.SHA256) {
				using (var sha256 = new SHA256Managed()) {
					// Add blob id salt, if encrypted.
					if (this._encryptor != null) {
						byte[] blobIdSalt = this._encryptor.BlobIdSalt;
						sha256.TransformBlock(blobIdSalt, 0, blobIdSalt.Length, blobIdSalt, 0);
					}

					long chunkSize = 4096;
					byte[] chunk = new byte[chunkSize];
					long offset = 0;
					// A short read inside the buffer's length throws an Exception instead of
					// returning an FError.
					while ((theBuffer.Length - offset) >= chunkSize) {
						if (theBuffer.Read(chunk, 0, (int)chunkSize) < chunkSize) {
							throw new Exception("unexpected read result in MutableRepo.BlobIdentifierForBuffer");
						}
						sha256.TransformBlock(chunk, 0, (int)chunkSize, chunk, 0);
						offset += chunkSize;
					}
					long resid = (theBuffer.Length - offset);
					if (resid > 0 && theBuffer.Read(chunk, 0, (int)resid) < resid) {
						throw new Exception("unexpected read result in MutableRepo.BlobIdentifierForBuffer final read");
					}
					// TransformFinalBlock runs even when the remainder is 0, because it is what
					// finishes the hash so that Hash can be read.
					sha256.TransformFinalBlock(chunk, 0, (int)resid);
					return Strings.HexStringWithBytes(sha256.Hash);
				}
			} else if (this._blobIdentifierType == BlobIdentifierType.SHA1) {
				using (var sha1 = new SHA1Managed()) {
					// Add blob id salt, if encrypted.
					if (this._encryptor != null) {
						byte[] blobIdSalt = this._encryptor.BlobIdSalt;
						sha1.TransformBlock(blobIdSalt, 0, blobIdSalt.Length, blobIdSalt, 0);
					}

					long chunkSize = 65536;
					byte[] chunk = new byte[chunkSize];
					long offset = 0;
					while ((theBuffer.Length - offset) >= chunkSize) {
						if (theBuffer.Read(chunk, 0, (int)chunkSize) != chunkSize) {
							throw new Exception("unexpected read result in MutableRepo.BLobIdentifierForBuffer");
						}
						sha1.TransformBlock(chunk, 0, (int)chunkSize, chunk, 0);
						offset += chunkSize;
					}

					long resid = theBuffer.Length - offset;
					if (resid > 0 && theBuffer.Read(chunk, 0, (int)resid) != resid) {
						throw new Exception("unexpected read result in MutableRepo.BlobIdentifierForBuffer final read");
					}

					sha1.TransformFinalBlock(chunk, 0, (int)resid);

					return Strings.HexStringWithBytes(sha1.Hash);
				}
			} else {
				// Any other identifier type fails with code -1 and no hashing.
				error = new FError(this.GetErrorDomain(), -1, "unknown blob identifier type");
				return null;
			}
		}

		/// <summary>
		/// Cached file paths and removals are scoped by the plan's storage location db id and plan
		/// UUID; .Value throws if that id is null.
		/// </summary>
		private string PathForCachedFileWithRelativePath(string theRelativePath) {
			return CachedFile.PathForCachedFileWithRelativePath(theRelativePath, this._backupPlan.StorageLocationDbId.Value, this._backupPlan.PlanUUID);
		}
		
		private void RemoveCachedFileWithRelativePath(string theRelativePath) {
			CachedFile.RemoveCachedFileWithRelativePath(theRelativePath, this._backupPlan.StorageLocationDbId.Value, this._backupPlan.PlanUUID);
		}
		
		/// <summary>
		/// Collects the inner error in a local and copies it into error only on failure, logging it
		/// at the same time; on success error is left unchanged.
		/// </summary>
		private bool ValidateBlobLoc(BlobLoc theBlobLoc, string blobDescription, BufferSet theBufferSet, long thePlaintextLength, string theStorageClass, string theItemChecksum, BufferSet theValidationBufferSet, OpDelegate theOD, ref FError error) {
			FError dbError = null;
			bool ret = this.DoValidateBlobLoc(theBlobLoc, blobDescription, theBufferSet, thePlaintextLength, theStorageClass, theItemChecksum, theValidationBufferSet, theOD, ref dbError);
			if (!ret) {
				error = dbError;
				// log right here since callers act so differently depending on failure
				log.Error("validation failed for " + theBlobLoc + ": " + dbError.Description);
			}
			return ret;
		}
		
		/// <summary>
		/// Checks a stored blob in one of two ways. The full check downloads the bytes and
		/// recomputes the blob identifier. The checksum check compares the stored item checksum
		/// with the database value and then with a hash of the freshly rebuilt upload bytes.
		/// </summary>
		private bool DoValidateBlobLoc(BlobLoc theBlobLoc, string blobDescription, BufferSet theBufferSet, long thePlaintextLength, string theStorageClass, string theItemChecksum, BufferSet theValidationBufferSet, OpDelegate theOD, ref FError error) {

			// A packed blob in GLACIER or DEEP_ARCHIVE is accepted without any check.
			if (theBlobLoc.IsPacked) {
				if (theStorageClass.Equals("GLACIER") || theStorageClass.Equals("DEEP_ARCHIVE")) {
					// detailed validation is prohibitively costly
					return true;
				}
			}
			
			// For SFTP and folder locations the database checksum is dropped, which forces the
			// full check.
			if (this._slfs.SLFSType == SLFSType.kSLFSTypeSFTP || this._slfs.SLFSType == SLFSType.kSLFSTypeFolder) {
				theItemChecksum = null;
			}
			
			// Packed blobs and blobs with no known checksum always take the full check, and so
			// does any checksum whose prefix is not one of the four handled below.
			bool doFullValidation = theBlobLoc.IsPacked || (theItemChecksum == null);
			if (theItemChecksum != null && !theItemChecksum.StartsWith("md5:") && !theItemChecksum.StartsWith("sha1:") && !theItemChecksum.StartsWith("dropbox:") && !theItemChecksum.StartsWith("quickXorHash:")) {
				// we don't have an implementation of this checksum type
				log.Warn("unknown item checksum type for " + theBlobLoc.BlobIdentifier + ": " + theItemChecksum);
				doFullValidation = true;
			}
			
			if (doFullValidation) {
				// Validate by reading blob data (either packed, or item checksum not known) and cryptographically hashing it
				MemoryStream encryptedCompressedBuffer = theValidationBufferSet.EncryptedCompressedBuffer;
				Streams.SetLengthAndPositionToZero(encryptedCompressedBuffer);

				// SFTP's implementation of ReadContentsOfRange didn't work right
				long offset = (long)theBlobLoc.Offset;
				long length = (long)theBlobLoc.Length;
				if (!theBlobLoc.IsPacked && theBlobLoc.Offset == 0 && this._slfs.SLFSType != SLFSType.kSLFSTypeFolder) {
					offset = -1;
					length = -1;
				}
				if (!this._slfs.ReadContentsOfRange(offset, length, theBlobLoc.RelativePath, encryptedCompressedBuffer, null, theOD, ref error)) {
					return false;
				}

				// A short read fails with code -47. Extra bytes are cut off: an expected length of
				// 1,000 with 1,016 bytes read truncates the buffer to 1,000.
				if (encryptedCompressedBuffer.Length < (long)theBlobLoc.Length) {
					error = new FError(this.GetErrorDomain(), -47, "wrong blob length");
					return false;
				} else if (encryptedCompressedBuffer.Length > (long)theBlobLoc.Length) {
					log.Warn("expected " + ((long)theBlobLoc.Length).ToString() + " bytes but got " + encryptedCompressedBuffer.Length.ToString() + " -- ignoring extra bytes");
					encryptedCompressedBuffer.SetLength((long)theBlobLoc.Length);
				}
				

				// The identifier is rebuilt the way PutBlob made it, so any change in the stored
				// bytes shows up as an identifier mismatch.
				string blobIdentifier = this.BlobIdentifierForValidationBufferSet(theValidationBufferSet, blobDescription, theBlobLoc.StretchEncryptionKey, theBlobLoc.CompressionType, ref error);
				if (blobIdentifier == null) {
					return false;
				}
				if (!blobIdentifier.Equals(theBlobLoc.BlobIdentifier)) {
					error = new FError(this.GetErrorDomain(), -1, "incorrect checksum");
					return false;
				}
			} else {
				// Validate by comparing checksum of blob in storage to what's in db
				Item item = this._slfs.ItemAtRelativePath(theBlobLoc.RelativePath, theOD, ref error);
				if (item == null) {
					return false;
				}
				if (!this.StoredItemChecksumMatchesDatabaseItemChecksum(item.Checksum, theItemChecksum)) {
					error = new FError(this.GetErrorDomain(), -1, "stored item " + theBlobLoc.RelativePath + " checksum " + item.Checksum + " doesn't match database checksum " + theItemChecksum);
					return false;
				}
				
				if (!Streams.LZ4Deflate(theBufferSet.PlainTextBuffer, theBufferSet.CompressedBuffer, ref error)) {
					return false;
				}
				MemoryStream encryptedCompressedBuffer = theBufferSet.CompressedBuffer;

				if (this._encryptor != null) {
					if (theStorageClass.Equals("GLACIER") || theStorageClass.Equals("DEEP_ARCHIVE")) {
						// because we already test the current object's db checksum against its stored checksum, we don't need to download the whole thing and re-encrypt just to download and compare checksums. Instead just consider it OK because it hasn't changed and checksum is still correct.
						return true;
					}
					
					byte[] iv = null;
					byte[] symmetricKey = null;
					// For any version other than 1, re-encryption must reuse the stored object's
					// iv and symmetric key, so the first EncryptedBlobHeaderLength bytes at the
					// blob's offset are read and decoded. Version 1 passes null for both.
					if (this._keySet.EncryptionVersion != 1) {
						if (!this._slfs.ReadContentsOfRange((long)theBlobLoc.Offset, Encryptor.EncryptedBlobHeaderLength, theBlobLoc.RelativePath, theValidationBufferSet.EncryptedCompressedBuffer, null, theOD, ref error)) {
							return false;
						}
						if (!this._decryptor.MasterIVDataIVAndSymmetricKeyFromEncryptedObjectHeader(theValidationBufferSet.EncryptedCompressedBuffer, ref iv, ref symmetricKey, ref error)) {
							return false;
						}
					}
					if (!this._encryptor.Encrypt(theBufferSet.CompressedBuffer, blobDescription, 0, theBufferSet.CompressedBuffer.Length, theBlobLoc.StretchEncryptionKey, iv, symmetricKey, theBufferSet.EncryptedCompressedBuffer, ref error)) {
						return false;
					}
					encryptedCompressedBuffer = theBufferSet.EncryptedCompressedBuffer;
				}
			
				// for backward compat with older repos.
				if (item.Checksum.StartsWith("md5:")) {
					// Item checksum is an "md5" label followed by a hex-encoded MD5 hash.
					string expectedMD5Base64 = item.Checksum.Substring(4);
					// The hex MD5 of the rebuilt bytes is compared with the text after the "md5:"
					// prefix, ignoring case.
					if (!Strings.HexStringWithBytes(MD5Hash.ComputeHash(encryptedCompressedBuffer, 0, encryptedCompressedBuffer.Length)).Equals(expectedMD5Base64, StringComparison.InvariantCultureIgnoreCase)) {
						log.Warn("md5 checksum of stored object " + theBlobLoc.BlobIdentifier + " is incorrect; replacing stored object");
						error = new FError(this.GetErrorDomain(), -1, "Incorrect checksum");
						return false;
					}
				} else if (item.Checksum.StartsWith("sha1:")) {
					// Item checksum is a "sha1" label followed by a hex-encoded sha1 hash.
					string expectedSHA1 = item.Checksum.Substring(5);
					// The same comparison uses hex SHA1 after the five-character "sha1:" prefix.
					if (!Strings.HexStringWithBytes(SHA1Hash.ComputeHash(encryptedCompressedBuffer, 0, encryptedCompressedBuffer.Length)).Equals(expectedSHA1, StringComparison.InvariantCultureIgnoreCase)) {
						log.Warn("sha1 checksum of stored object " + theBlobLoc.BlobIdentifier + " is incorrect; replacing stored object");
						error = new FError(this.GetErrorDomain(), -1, "Incorrect checksum");
						return false;
					}
				} else if (item.Checksum.StartsWith("dropbox:")) {
					// Item checksum is a "dropbox" label followed by a hex-encoded Dropbox hash.
					string expectedDropboxChecksum = item.Checksum.Substring(8);
					// DropboxHash.HashData returns the string itself, which is compared with the
					// text after "dropbox:".
					if (!DropboxHash.HashData(encryptedCompressedBuffer, 0, encryptedCompressedBuffer.Length).Equals(expectedDropboxChecksum, StringComparison.InvariantCultureIgnoreCase)) {
						log.Warn("dropbox checksum of stored object " + theBlobLoc.BlobIdentifier + " is incorrect; replacing stored object");
						error = new FError(this.GetErrorDomain(), -1, "Incorrect checksum");
						return false;
					}
				} else if (item.Checksum.StartsWith("quickXorHash:")) {
					string expectedItemChecksum = item.Checksum.Substring(13);
					// The QuickXorHash digest is Base64-encoded before it is compared with the
					// text after the 13-character "quickXorHash:" prefix.
					if (!Bytes.EncodeBase64(QuickXorHash.ComputeHash(encryptedCompressedBuffer, 0, encryptedCompressedBuffer.Length)).Equals(expectedItemChecksum, StringComparison.InvariantCultureIgnoreCase)) {
						log.Warn("QuickXorHash of stored object " + theBlobLoc.BlobIdentifier + " is incorrect; replacing stored object");
						error = new FError(this.GetErrorDomain(), -1, "Incorrect checksum");
						return false;
					}
				}
			}
			
			return true;
		}
		
		/// <summary>
		/// Mirrors how PutBlob creates identifiers. For version 1 the encrypted bytes are hashed
		/// directly; otherwise the validation buffers are decrypted and uncompressed into
		/// PlainTextBuffer, which is then hashed.
		/// </summary>
		private string BlobIdentifierForValidationBufferSet(BufferSet theValidationBufferSet, String blobDescription, bool theStretchEncryptionKey, CompressionType theCompressionType, ref FError error) {
			string blobID = null;
			if (this._keySet != null && this._keySet.EncryptionVersion == 1) {
				blobID = this.BlobIdentifierForBuffer(theValidationBufferSet.EncryptedCompressedBuffer, ref error);

				if (blobID == null) {
					return null;
				}
			} else {
				if (!this._blobReader.DecryptAndUncompress(theValidationBufferSet, blobDescription, theStretchEncryptionKey, ref error)) {
					return null;
				}
				blobID = this.BlobIdentifierForBuffer(theValidationBufferSet.PlainTextBuffer, ref error);
				if (blobID == null) {
					return null;
				}
			}
			return blobID;
		}
		
		// Backward-compatible string comparison.
		private bool StoredItemChecksumMatchesDatabaseItemChecksum(string theStoredItemChecksum, string theDatabaseItemChecksum) {
			// Return true if they're literally equal:
			if (theStoredItemChecksum != null && theDatabaseItemChecksum != null && theStoredItemChecksum.Equals(theDatabaseItemChecksum)) {
				return true;
			}
			
			// Otherwise, see if they're equivalent. For no good reason, we didn't store the MD5 as a hex string back then, instead we
			// stored it as the Base64-encoded version we get back from S3.
			if (this._slfs.SLFSType == SLFSType.kSLFSTypeS3 && theDatabaseItemChecksum != null && theDatabaseItemChecksum.StartsWith("md5:")) {
				try {
					// Older S3 rows hold the MD5 digest in Base64 after "md5:". It is decoded and
					// turned into "md5:" plus hex to match the stored form: a 16-byte digest gives
					// 24 Base64 characters and 32 hex characters.
					byte[] md5 = Convert.FromBase64String(theDatabaseItemChecksum.Substring(4));
					
					if (md5 != null) {
						string hexMD5 = Strings.HexStringWithBytes(md5);
						string testChecksum = "md5:" + hexMD5;
						if (theStoredItemChecksum.Equals(testChecksum)) {
							return true;
						}
					}
				} catch (Exception exc) {
					// Invalid Base64 throws FormatException, which is logged here and reported as
					// a mismatch.
					log.Debug("StoredItemChecksumMatchesDatabaseItemChecksum: " + exc.Message);
					return false;
				}
			}
			
			return false;
		}
	}
}
