/*
 * Reads backup plan data for one plan UUID through a local cache directory. Snapshot files and
 * tree pack files are fetched whole from a StorageLocationFS on first use, written into a per-plan
 * cache folder, then read back, decrypted when a Decryptor was built from a KeySet, LZ4-inflated
 * and parsed. Search uses the RepoDB index to climb from a matching tree entry up to volume roots
 * and the snapshots that hold them. New must succeed and InitializeDB must run before any method
 * that queries _repoDB. Failures come back as a null or false return with the ref FError filled
 * in.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Reflection;

namespace Selrinor {
	public class Repo : OpDelegate, IDisposable{
		public static int EncryptionKeyDerivationRounds = 200000;
		
		/// <summary>
		/// One logger for the class, named after the declaring type.
		/// </summary>
		static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Set by Dispose(true) so a second Dispose call returns early.
		/// </summary>
		private bool _disposed;

		string _planUUID;
		RepoDB _repoDB;
		Decryptor _decryptor;
		/// <summary>
		/// Held weakly so the Repo does not keep the delegate alive; once it has been collected,
		/// operations behave as if no delegate was given.
		/// </summary>
		WeakReference _opDelegateRef;
		StorageLocationFS _slfs;

		// Returns NULL if data is not cached.
		public static byte[] CachedTreeData (string thePlanUUID, BlobLoc theBlobLoc, ref FError error) {
			// Builds the same cache path as PathForCachedFileWithRelativePath, but from an
			// explicit plan UUID. It never fills the cache, so a missing file gives null with code
			// -2. The returned bytes are the raw stored range, not decrypted or inflated.
			string theCachedFilePath = FenneDorConstants.Shared.ApplicationSupportDir + "/cache.noindex/backups/" + thePlanUUID + "/files" + theBlobLoc.RelativePath;
			if (!FileManager.SharedFileManager.ItemExistsAtPath(theCachedFilePath)) {
				error = new FError("RepoErrorDomain", -2, "cached data not found");
				return null;
			}
			using (MemoryStream treeDataBuffer = new MemoryStream ()) {
				// Only the Offset/Length slice of the cached pack file is copied into the buffer.
				if (!FileManager.SharedFileManager.GetContentsOfRangeOfFile(theCachedFilePath, theBlobLoc.Offset, theBlobLoc.Length, treeDataBuffer, ref error)) {
					return null;
				}
				return treeDataBuffer.ToArray ();
			}
		}

		/// <summary>
		/// Private so that instances come only from New, where Init can fail and yield null.
		/// </summary>
		private Repo () {
		}
		
		/// <summary>
		/// Returns null with error set when a key set is given but no Decryptor can be made from
		/// it. The index database is not opened here; InitializeDB does that.
		/// </summary>
		public static Repo New (StorageLocationFS theSLFS, string thePlanUUID, KeySet theKeySet, OpDelegate theOD, ref FError error) {
			return new Repo().Init(theSLFS, thePlanUUID, theKeySet, theOD, ref error);
		}
		
		/// <summary>
		/// The finalizer path releases nothing itself; only an explicit Dispose closes the RepoDB.
		/// </summary>
		~Repo () {
			Dispose (false);
		}
		
		/// <summary>
		/// Must be called before ReverseChronoSnapshots, Search, LatestSnapshot or
		/// LatestCompleteSnapshot, which all dereference _repoDB.
		/// </summary>
		public bool InitializeDB (ref FError error) {
			_repoDB = RepoDB.New(_planUUID, ref error);
			return _repoDB != null;
		}

		public String PlanUUID {
			get {
				return _planUUID;
			}
		}

		public Decryptor Decryptor {
			get {
				return _decryptor;
			}
		}

		// Does its own LZ4 decompression from cache file (so it doesn't go through FS).
		public List<Snapshot> ReverseChronoSnapshots (ref FError error) {
			// The order RepoDB returns is kept as is; each path is then loaded in turn.
			List<string> unsortedRelativePaths = _repoDB.ReverseChronoSnapshotRelativePaths(ref error);
			if (unsortedRelativePaths == null) {
				return null;
			}
			List<Snapshot> snapshots = new List<Snapshot>();
			foreach (string snapshotRelativePath in unsortedRelativePaths) {
				Snapshot theSnapshot =  SnapshotWithRelativePath(snapshotRelativePath, ref error);
				// A single unreadable snapshot makes the whole call return null rather than a
				// partial list.
				if (theSnapshot == null) {
					return null;
				}
				snapshots.Add(theSnapshot);
			}
			return snapshots;
		}
		
		public List<SearchResult> Search (string theSearchText, BufferSet theBufferSet, ref FError error) {
			List<TreeBlobLocNamePair> treeBlobLocs = _repoDB.TreeBlobLocNamePairsMatching(theSearchText, ref error);
			if (treeBlobLocs == null) {
				return null;
			}
			List<SearchResult> ret = new List<SearchResult>();
			
			// Each builder starts as the tree that directly contains a matching name, plus that
			// name and its node; it is then extended toward the root.
			List<SearchResultBuilder> builders = new List<SearchResultBuilder>();
			foreach (TreeBlobLocNamePair pair in treeBlobLocs) {
				BlobLoc theBlobLoc = pair.TreeBlobLoc;
				string nodeName = pair.Name;
				
				Tree tree = TreeWithBlobLoc(theBlobLoc, theBufferSet, ref error);
				if (tree == null) {
					return null;
				}
				Node node = tree.ChildNodeWithName(nodeName);
				if (node == null) {
					error = new FError(GetErrorDomain(), -1, "node not found for " + nodeName + " in search result");
					return null;
				}
				
				SearchResultBuilder builder = new SearchResultBuilder(theBlobLoc, nodeName, node);
				
				builders.Add(builder);
			}
			
			// The list works as a stack, so the walk goes depth first. Each pop asks the index
			// which trees refer to the builder's top tree.
			while (builders.Count > 0) {
				// Pop off the last one.
				SearchResultBuilder builder = builders.Last();
				builders.RemoveAt(builders.Count-1);

				List<TreeBlobLocNamePair> results = _repoDB.ReferringTreeBlobLocNamePairsForTreeBlobLoc(builder.TopTreeBlobLoc, ref error);
				if (results == null) {
					return null;
				}
				// No referring tree means the top tree is a volume root, so the result is matched
				// against the snapshots whose volume node points at that tree.
				if (results.Count == 0) {
					// Nothing found query is done, so check snapshots.
					// Causes tons of data to be loaded, but oh well.
					List<string> referringSnapshotRelativePaths = _repoDB.ReferringSnapshotRelativePathsForTreeBlobLoc(builder.TopTreeBlobLoc, ref error);
					if (referringSnapshotRelativePaths == null) {
						return null;
					}
					foreach (string relPath in referringSnapshotRelativePaths) {
						Snapshot snapshot = SnapshotWithRelativePath(relPath, ref error);
						if (snapshot == null) {
							return null;
						}
						bool foundVolume = false;
						foreach (string diskIdentifier in snapshot.SnapshotVolumesByDiskIdentifier.Keys) {
							SnapshotVolume volume = snapshot.SnapshotVolumesByDiskIdentifier[diskIdentifier];
							// At most one volume per snapshot is taken, because of the break
							// below.
							if (volume.Node.TreeBlobLoc.Equals(builder.TopTreeBlobLoc)) {
								foundVolume = true;
								SearchResult searchResult = new SearchResult(snapshot, diskIdentifier, volume.Name, builder.RelativePath, builder.Node);
								ret.Add (searchResult);
								break;
							}
						}
						// A snapshot listed by the index but without a matching volume is only
						// logged, not treated as an error.
						if (!foundVolume) {
							log.Error("root tree not found for search result");
						}
					}
				}
				else {
					// Initialize builders with the new locs.
					foreach (TreeBlobLocNamePair pair in results) {
						BlobLoc theBlobLoc = pair.TreeBlobLoc;
						string nodeName = pair.Name;
						
						// The builder is copied so that a tree referred to by several parents
						// yields one separate path per parent. For example, a tree reached from
						// parents P1 and P2 pushes two builders, each ending in a different
						// parent.
						SearchResultBuilder b = new SearchResultBuilder(builder);
						b.PushTreeBlobLoc(theBlobLoc, nodeName);
						builders.Add(b);
					}
				}
			}
			
			// Results are sorted newest snapshot first by CreationDateUtc.
			ret.Sort(delegate(SearchResult x, SearchResult y) {
				return y.Snapshot.CreationDateUtc.CompareTo(x.Snapshot.CreationDateUtc);
			});
			
			return ret;			
		}
		
		public Snapshot SnapshotWithRelativePath (string theRelativePath, ref FError error) {
			string cachedPath = PathForCachedFileWithRelativePath(theRelativePath, ref error);
			if (cachedPath == null) {
				return null;
			}

			// Unlike trees, snapshots use three fresh streams per call: the read file, the
			// decrypted bytes, and the inflated JSON.
			using (MemoryStream packedBuf = new MemoryStream()) {
				using (MemoryStream lz4Buf = new MemoryStream()) {
					using (MemoryStream plainBuf = new MemoryStream()) {
						try {
							if (!FileManager.SharedFileManager.GetContentsOfFile(cachedPath, packedBuf, ref error)) {
								return null;
							}

							// Decrypt.
							MemoryStream lzBuf = packedBuf;
							if (_decryptor != null) {
								// Snapshot files are always decrypted with the key-stretching flag
								// set to true, while trees take the flag from their BlobLoc.
								if (!_decryptor.Decrypt(packedBuf, 0, packedBuf.Length, true, lz4Buf, ref error)) {
									return null;
								}
								lzBuf = lz4Buf;
							}
							else if (packedBuf.Length >= 4) {
								byte[] headerBuf = new byte[4];
								packedBuf.Position = 0;
								packedBuf.Read(headerBuf, 0, 4);
								if (Encoding.UTF8.GetString(headerBuf).Equals("ARQO")) {
									error = new FError(GetErrorDomain(), FErrorCode.NoEncryptionPassword, "no encryption password given");
									return null;
								}
							}

							if (!Streams.LZ4Inflate(lzBuf, plainBuf, ref error)) {
								return null;
							}

							// The inflated bytes are UTF-8 JSON that is parsed into a token tree
							// for the Snapshot constructor.
							return new Snapshot(JToken.Parse(Encoding.UTF8.GetString(plainBuf.ToArray ())));
						}
						catch (Exception e) {
							log.Debug(e.ToString());
							error = new FError(GetErrorDomain(), -1, "Error reading snapshot " + theRelativePath + ": " + e.Message);
							return null;
						}
					}
				}
			}
		}
		
		public Tree TreeWithBlobLoc (BlobLoc theBlobLoc, BufferSet theBufferSet, ref FError error) {
			// All three streams of the buffer set must exist, because each stage below writes into
			// the next one.
			if (theBlobLoc == null) {
				error = new FError(GetErrorDomain(), -1, "internal error: no blob identifier given");
				return null;
			}
			if (theBufferSet == null) {
				error = new FError(GetErrorDomain(), -1, "internal error: missing buffer set");
				return null;
			}
			if (theBufferSet.EncryptedCompressedBuffer == null) {
				error = new FError(GetErrorDomain(), -1, "internal error: missing encrypted compressed buffer");
				return null;
			}
			if (theBufferSet.CompressedBuffer == null) {
				error = new FError(GetErrorDomain(), -1, "internal error: missing compressed buffer");
				return null;
			}
			if (theBufferSet.PlainTextBuffer == null) {
				error = new FError(GetErrorDomain(), -1, "internal error: missing plaintext buffer");
				return null;
			}
			
			try {
				string cachedPath = PathForCachedFileWithRelativePath(theBlobLoc.RelativePath, ref error);
				if (cachedPath == null) {
					return null;
				}

				// The buffers are reused across calls and reading appends, so each one is
				// truncated before it is filled.
				theBufferSet.EncryptedCompressedBuffer.SetLength(0);
				if (!FileManager.SharedFileManager.GetContentsOfRangeOfFile(cachedPath, theBlobLoc.Offset, theBlobLoc.Length, theBufferSet.EncryptedCompressedBuffer, ref error)) {
					log.Debug("failed to read " + cachedPath + " offset " + theBlobLoc.Offset + " length " + theBlobLoc.Length + ": "
						+ error.ToString());
					return null;
				}

				MemoryStream decryptBuffer = theBufferSet.EncryptedCompressedBuffer;
				if (_decryptor != null) {
					theBufferSet.CompressedBuffer.SetLength(0);
					// Whether the key is stretched is decided per blob through
					// StretchEncryptionKey.
					if (!_decryptor.Decrypt(theBufferSet.EncryptedCompressedBuffer, 0, theBufferSet.EncryptedCompressedBuffer.Length,
							theBlobLoc.StretchEncryptionKey,
							theBufferSet.CompressedBuffer, ref error)) {
						log.Debug("failed to decrypt tree data for blob " + theBlobLoc.BlobIdentifier + ", path " + theBlobLoc.RelativePath + ", offset " + theBlobLoc.Offset
							+ ", length " + theBlobLoc.Length + ": " + error.ToString());
						log.Debug("EncryptedCompressedBuffer length = " + theBufferSet.EncryptedCompressedBuffer.Length);

						return null;
					}
					decryptBuffer = theBufferSet.CompressedBuffer;
				}

				theBufferSet.PlainTextBuffer.SetLength(0);
				if (!Streams.LZ4Inflate(decryptBuffer, theBufferSet.PlainTextBuffer, ref error)) {
					return null;
				}
				// Rewound so Tree.New parses from the first byte rather than from the end the
				// inflater left.
				theBufferSet.PlainTextBuffer.Position = 0;

				Tree ret = Tree.New(theBufferSet.PlainTextBuffer, ref error);
				// A parse failure is only logged here; the null and Tree.New's error are passed on
				// unchanged.
				if (ret == null) {
					log.Debug("error loading tree " + theBlobLoc.BlobIdentifier + " (" + theBlobLoc.RelativePath + ",offset " + theBlobLoc.Offset + " length " + theBlobLoc.Length
						+ " from plaintext buffer: " + error.Description);
				}

				return ret;
			}
			catch (Exception e) {
				log.Debug(e.ToString());
				error = new FError(GetErrorDomain(), -1, "unexpected exception: " + e.Message);
			}
			return null;
		}
		
		public Snapshot LatestSnapshot (ref FError error) {
			// A null path from the index ends the call with the index's error; otherwise the
			// snapshot is loaded through the cache.
			string latestSnapshotRelativePath = _repoDB.RelativePathForLatestSnapshot(ref error);
			if (latestSnapshotRelativePath == null) {
				return null;
			}
			return SnapshotWithRelativePath(latestSnapshotRelativePath, ref error);
		}
		
		public Snapshot LatestCompleteSnapshot (ref FError error) {
			string latestSnapshotRelativePath = _repoDB.RelativePathForLatestCompleteSnapshot(ref error);
			if (latestSnapshotRelativePath == null) {
				return null;
			}
			return SnapshotWithRelativePath(latestSnapshotRelativePath, ref error);
		}
		
		/// <summary>
		/// Pure path construction with no existence check; the private overload below is the one
		/// that fills the cache.
		/// </summary>
		public string PathForCachedFileWithRelativePath (string theRelativePath) {
			return FenneDorConstants.Shared.ApplicationSupportDir + "/cache.noindex/backups/" + _planUUID + "/files" + theRelativePath;
		}
		
		/// <summary>
		/// Reads from the storage location directly, not from the cache; on success the plaintext
		/// is left in theBufferSet.PlainTextBuffer.
		/// </summary>
		public bool ReadBlobIntoBufferSet (BlobLoc theBlobLoc, BufferSet theBufferSet, DataTransferDelegate theDTD, ref FError error) {
			return ReadDecryptAndUncompressDataAtBlobLocIntoBufferSet(theBlobLoc, theBufferSet, theDTD, ref error);
		}

		#region OpDelegate
		/// <summary>
		/// With no delegate, or one that has been collected, operations always continue.
		/// </summary>
		public bool OpShouldContinue(ref FError error) {
			if (_opDelegateRef == null) {
				return true;
			}
			OpDelegate theOD = _opDelegateRef.Target as OpDelegate;
			return theOD == null || theOD.OpShouldContinue(ref error);
		}
		/// <summary>
		/// Status messages are ignored.
		/// </summary>
		public void OpStatusMessageDidChange(Object theObject, string theStatusMessage, long theObjectCount) {
		}
		#endregion


		#region IDisposable
		public void Dispose () {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// The lock keeps two concurrent Dispose calls from disposing the RepoDB twice.
		/// </summary>
		protected virtual void Dispose (bool disposing) {
			if (disposing) {
				lock (this) {
					if (_disposed) {
						return;
					}
					if (_repoDB != null) {
						_repoDB.Dispose();
						_repoDB = null;
					}
				}
				_disposed = true;
			}
			GC.KeepAlive(this);
		}
		#endregion
		
		private string GetErrorDomain () {
			return "RepoErrorDomain";
		}
		/// <summary>
		/// With a null key set no Decryptor is created, and every read treats the stored data as
		/// unencrypted.
		/// </summary>
		private Repo Init (StorageLocationFS theSLFS, string thePlanUUID, KeySet theKeySet, OpDelegate theOD, ref FError error) {
			_planUUID = thePlanUUID;
			if (theKeySet != null) {
				_decryptor = Decryptor.NewWithKeySet(theKeySet, ref error);
				if (_decryptor == null) {
					return null;
				}
			}
			if (theOD != null) {
				_opDelegateRef = new WeakReference(theOD);
			}
			_slfs = theSLFS;
			return this;
		}

		bool ReadDecryptAndUncompressDataAtBlobLocIntoBufferSet (BlobLoc theBlobLoc, BufferSet theBufferSet, DataTransferDelegate theDTD, ref FError error) {
			theBufferSet.EncryptedCompressedBuffer.SetLength(0);
			// The target is read once so the same delegate, or null, is used for both the read and
			// the cancellation check.
			OpDelegate theOD = _opDelegateRef != null ? _opDelegateRef.Target as OpDelegate : null;
			bool ret = _slfs.ReadContentsOfRange(theBlobLoc.Offset, theBlobLoc.Length, theBlobLoc.RelativePath, theBufferSet.EncryptedCompressedBuffer, theDTD, theOD, ref error);
			// Cancellation is checked even after a successful read and takes priority over the
			// read result.
			if (theOD != null && !theOD.OpShouldContinue(ref error)) {
				return false;
			}
			if (!ret) {
				return false;
			}
			
			return UncompressAndDecrypt(theBufferSet, theBlobLoc.StretchEncryptionKey, ref error);
		}

		/// <summary>
		/// Decrypts first and then inflates, despite the name. Without a decryptor,
		/// EncryptedCompressedBuffer is inflated directly and CompressedBuffer is left untouched.
		/// </summary>
		public bool UncompressAndDecrypt (BufferSet theBufferSet, bool theStretchEncryptionKey, ref FError error) {
			MemoryStream lz4Buffer = theBufferSet.EncryptedCompressedBuffer;
			if (_decryptor != null) {
				theBufferSet.CompressedBuffer.SetLength(0);
				if (!_decryptor.Decrypt(theBufferSet.EncryptedCompressedBuffer, 0, theBufferSet.EncryptedCompressedBuffer.Length, theStretchEncryptionKey, theBufferSet.CompressedBuffer, ref error)) {
					return false;
				}
				lz4Buffer = theBufferSet.CompressedBuffer;
			}
			
			theBufferSet.PlainTextBuffer.SetLength(0);
			if (!Streams.LZ4Inflate(lz4Buffer, theBufferSet.PlainTextBuffer, ref error)) {
				return false;
			}
			return true;
		}

		// Creates cache file if it doesn't exist.
		string PathForCachedFileWithRelativePath (string theRelativePath, ref FError error) {
			// Once a cache file exists it is reused as is, with no refetch from storage.
			string ret = PathForCachedFileWithRelativePath(theRelativePath);
			if (!FileManager.SharedFileManager.ItemExistsAtPath(ret)) {
				// Create.
				log.Debug("caching " + theRelativePath + " at " + ret);
				// The cache directory tree for the plan is created on demand before the first
				// write.
				if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath (ret, ref error)) {
					log.Debug("failed to create dir for " + ret + ": " + error.ToString());
					return null;
				}
				
				// The whole remote file is fetched into memory, with no DataTransferDelegate. A
				// collected delegate is passed as null.
				byte[] contents = _slfs.ContentsOfFileAtRelativePath(theRelativePath, null, _opDelegateRef != null ? (OpDelegate) _opDelegateRef.Target : null, ref error);
				if (contents == null) {
					log.Debug("failed to get contents of relative path " + theRelativePath + ": " + error.ToString());
					return null;
				}

				log.Debug("caching contents of " + theRelativePath + " (" + contents.Length + " bytes) to " + ret);
				// The write helper is given the parent directory, the data and the final path; on
				// failure null is returned, so a later call will try to fetch the file again.
				if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile (Strings.GetStringByDeletingLastPathComponent(ret), contents, ret, ref error)) {
					log.Debug("failed to save cache file " + ret + ": " + error.ToString());
					return null;
				}
			}
			return ret;
		}
	}
}
