/*
 * Loads the snapshots of a backup plan from a storage location and answers queries over them,
 * newest first. New calls Init, which lists the plan's snapshots directory and reads each
 * subdirectory and file in descending name order. Each file becomes a Snapshot by decrypting it
 * (or checking it is not encrypted), LZ4-inflating it and parsing JSON. A failure at any step
 * makes New return null, with the cause left in the ref error. The queries rely on the shared list
 * being ordered newest first, which lets the range searches stop at the first snapshot older than
 * their start.
 */
using Selrinor;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Selrinor
{
    public class SnapshotList
    {
        /// <summary>
        /// Private, so instances come only from New, which may return null.
        /// </summary>
        private SnapshotList()
        {

        }

        /// <summary>
        /// When theLimit is greater than zero it caps how many snapshots are read; zero or less
        /// reads them all.
        /// </summary>
        public static SnapshotList New(StorageLocationFS theSLFS, string thePlanUUID, Decryptor theDecryptor, long theLimit, OpDelegate theOD, ref FError error)
        {
            return new SnapshotList().Init(theSLFS, thePlanUUID, theDecryptor, theLimit, theOD, ref error);
        }

        /// <summary>
        /// Reads a single snapshot file by relative path without building a list, working on byte
        /// arrays rather than streams. Returns null if reading, decrypting, inflating or parsing
        /// fails.
        /// </summary>
        public static Snapshot SnapshotAtRelativePath(string theRelativePath, Decryptor theDecryptor, StorageLocationFS theSLFS, OpDelegate theOD, ref FError error)
        {
            byte[] data = theSLFS.ContentsOfFileAtRelativePath(theRelativePath, null, theOD, ref error);
            if (data == null)
            {
                return null;
            }

            if (theDecryptor != null)
            {
                data = theDecryptor.Decrypt(data, "snapshot", true, ref error);
                if (data == null)
                {
                    log.Debug("failed to decrypt " + theRelativePath + ": " + error.Description);
                    return null;
                }
            }
            else if (Encryptor.DataHasEncryptedBlobHeader(data))
            {
                // Without a decryptor, data carrying an encrypted-blob header is refused instead
                // of being passed to the inflater.
                error = new FError(GetErrorDomain(), SNAPSHOT_ERROR_CODE.SNAPSHOT_IS_ENCRYPTED_BUT_NO_KEY_SET, "no encryption password given");
                return null;
            }

            data = Bytes.LZ4Inflate(data, ref error);
            if (data == null)
            {
                return null;
            }
            // A parse failure here returns null with the error from the parser.
            JObject json = JSONSerialization.JObjectWithData(data, ref error);
            if (json == null)
            {
                return null;
            }
            return new Snapshot(json);
        }

        /// <summary>
        /// Counts snapshots whose IsArchived flag is false.
        /// </summary>
        public int NonArchivedCount()
        {
            int ret = 0;
            foreach (var sn in _reverseChronoSnapshots)
            {
                if (!sn.IsArchived)
                {
                    ret++;
                }
            }
            return ret;
        }

        public Snapshot NewestSnapshot()
        {
            if (_reverseChronoSnapshots.Count == 0)
            {
                return null;
            }
            // The first element is the newest because of the list's ordering.
            return _reverseChronoSnapshots.First();
        }

        /// <summary>
        /// Returns the oldest snapshot that is not archived.
        /// </summary>
        public Snapshot OldestNonArchivedSnapshot()
        {
            if (_reverseChronoSnapshots.Count == 0)
            {
                return null;
            }

            // Walks from the end because the list is newest first, so the first non-archived match
            // is the oldest.
            for (int i = _reverseChronoSnapshots.Count() - 1; i >= 0; i--)
            {
                Snapshot sn = _reverseChronoSnapshots[i];
                if (!sn.IsArchived)
                {
                    return sn;
                }
            }
            return null;
        }

        /// <summary>
        /// Picks a snapshot that can be removed without leaving any bucket with no non-archived
        /// snapshot. Non-archived snapshots are grouped by Arq5BucketUUID, with null grouped as
        /// "latest". Example, newest first: A(null), B(X), C(null) gives latest=2 and X=1; the
        /// backward scan reaches C first, its group has 2, so C is returned. With only A(null) and
        /// B(X), every group has 1 and the result is null. Archived snapshots are never counted or
        /// returned.
        /// </summary>
        public Snapshot OldestAvailableSnapshotToDelete()
        {
            if (_reverseChronoSnapshots.Count == 0)
            {
                return null;
            }

            Dictionary<string, long> counts = new Dictionary<string, long>();
            for (int i = 0; i < _reverseChronoSnapshots.Count; i++)
            {
                Snapshot sn = _reverseChronoSnapshots[i];
                if (!sn.IsArchived)
                {
                    string bucketKey = sn.Arq5BucketUUID;
                    if (bucketKey == null)
                    {
                        bucketKey = "latest";
                    }
                    long bucketCount = 0;
                    if (counts.ContainsKey(bucketKey))
                    {
                        bucketCount = counts[bucketKey];
                    }
                    bucketCount++;
                    counts[bucketKey] = bucketCount;
                }
            }

            // Return the oldest snapshot whose bucket holds more than one:
            for (int i = _reverseChronoSnapshots.Count - 1; i >= 0; i--)
            {
                Snapshot sn = _reverseChronoSnapshots[i];
                if (!sn.IsArchived)
                {
                    string bucketKey = sn.Arq5BucketUUID;
                    if (bucketKey == null)
                    {
                        bucketKey = "latest";
                    }

                    if (counts[bucketKey] > 1)
                    {
                        return sn;
                    }
                }
            }

            return null;
        }

        public System.DateTime OldestSnapshotCreationDateUtc()
        {
            // Last() throws InvalidOperationException on an empty list, so callers need at least
            // one snapshot.
            return _reverseChronoSnapshots.Last().CreationDateUtc;
        }

        /// <summary>
        /// Returns the internal list itself, so changes made by the caller and by
        /// RemoveSnapshotWithRelativePath are seen on both sides.
        /// </summary>
        public List<Snapshot> ReverseChronoSnapshots()
        {
            return _reverseChronoSnapshots;
        }

        /// <summary>
        /// Selects creation times in the half-open range from theFromUtc inclusive to theToUtc
        /// exclusive, newest first. The loop stops at the first snapshot older than the start,
        /// since every later one is older still.
        /// </summary>
        public List<Snapshot> ReverseChronoSnapshotsBetween(System.DateTime theFromUtc, System.DateTime theToUtc)
        {
            List<Snapshot> ret = new List<Snapshot>();
            foreach (var sn in _reverseChronoSnapshots)
            {
                if (sn.CreationDateUtc < theFromUtc)
                {
                    break;
                }
                if (sn.CreationDateUtc < theToUtc)
                {
                    ret.Add(sn);
                }
            }
            return ret;
        }

        /// <summary>
        /// Uses the same range as ReverseChronoSnapshotsBetween but returns only its first, and
        /// therefore newest, match, or null.
        /// </summary>
        public Snapshot NewestSnapshotBetween(System.DateTime theFromUtc, System.DateTime theToUtc)
        {
            Snapshot ret = null;
            foreach (var sn in _reverseChronoSnapshots)
            {
                if (sn.CreationDateUtc < theFromUtc)
                {
                    break;
                }
                if (sn.CreationDateUtc < theToUtc)
                {
                    ret = sn;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Compares by RelativePath, not by reference, so separately loaded copies still match. The
        /// result keeps newest-first order.
        /// </summary>
        public List<Snapshot> SnapshotsNotInArray(List<Snapshot> theArray)
        {
            List<string> relativePaths = new List<string>();
            foreach (var sn in theArray)
            {
                relativePaths.Add(sn.RelativePath);
            }

            List<Snapshot> ret = new List<Snapshot>();
            foreach (var sn in this._reverseChronoSnapshots)
            {
                if (!relativePaths.Contains(sn.RelativePath))
                {
                    ret.Add(sn);
                }
            }
            return ret;
        }

        /// <summary>
        /// Removes only the first snapshot with an equal path and reports whether one was found.
        /// </summary>
        public bool RemoveSnapshotWithRelativePath(string theRelativePath)
        {
            for (int i = 0; i < this._reverseChronoSnapshots.Count; i++)
            {
                if (this._reverseChronoSnapshots[i].RelativePath.Equals(theRelativePath))
                {
                    this._reverseChronoSnapshots.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        private static string GetErrorDomain()
        {
            return "SnapshotListErrorDomain";
        }

        private SnapshotList Init(StorageLocationFS theSLFS, string thePlanUUID, Decryptor theDecryptor, long theLimit, OpDelegate theOD, ref FError error)
        {
            // A null list means a listing or a snapshot read failed; Init then returns null, so
            // New does too.
            _reverseChronoSnapshots = GetReverseChronoSnapshots(theSLFS, thePlanUUID, theDecryptor, theLimit, theOD, ref error);
            if (_reverseChronoSnapshots == null)
            {
                return null;
            }

            return this;
        }

        private List<Snapshot> GetReverseChronoSnapshots(StorageLocationFS theSLFS, string thePlanUUID, Decryptor theDecryptor, long theLimit, OpDelegate theOD, ref FError error)
        {
            List<Snapshot> ret = new List<Snapshot>();
            string parentDirPath = "/" + thePlanUUID + "/snapshots";
            Dictionary<string, Item> itemsByName = theSLFS.ItemsByName(parentDirPath, theOD, ref error);
            if (itemsByName == null)
            {
                return null;
            }

            var subdirNames = new List<string>(itemsByName.Keys);
            // Snapshot names are fixed-width numbers that sort in time order, so reversing the
            // sorted names reads the newest first, and a limit keeps the newest by name.
            subdirNames.Sort();
            subdirNames.Reverse();

            foreach (string subdirName in subdirNames)
            {
                string subdirPath = Strings.GetStringByAppendingPathComponent(parentDirPath, subdirName);
                Dictionary<string, Item> subdirItemsByName = theSLFS.ItemsByName(subdirPath, theOD, ref error);
                // One unreadable subdirectory discards everything loaded so far.
                if (subdirItemsByName == null)
                {
                    return null;
                }

                var fileNames = new List<string>(subdirItemsByName.Keys);
                fileNames.Sort();
                fileNames.Reverse();

                foreach (string fileName in fileNames)
                {
                    // Checked before each read, so at most theLimit snapshots are loaded. This
                    // early return hands back the list in the descending name order it was read
                    // in, without the date sort below.
                    if (theLimit > 0 && ret.Count >= theLimit)
                    {
                        log.Debug("reached request limit " + theLimit.ToString());
                        return ret;
                    }
                    string filePath = Strings.GetStringByAppendingPathComponent(subdirPath, fileName);
                    Snapshot sn = GetSnapshot(filePath, theDecryptor, theSLFS, theOD, ref error);
                    // One unreadable or undecodable file fails the whole list.
                    if (sn == null)
                    {
                        return null;
                    }
                    ret.Add(sn);
                }
            }

            // OrderBy is stable and Reverse then gives newest first by parsed creation date.
            // Snapshots with equal dates end up in the reverse of their load order.
            ret = ret.OrderBy(s => s.CreationDateUtc).ToList();
            ret.Reverse();
            return ret;
        }

        /// <summary>
        /// Stream-based counterpart of SnapshotAtRelativePath, used while loading lists. Both
        /// branches leave the plain bytes in decryptedStream, so inflation reads from one stream
        /// either way.
        /// </summary>
        private Snapshot GetSnapshot(string theRelativePath, Decryptor theDecryptor, StorageLocationFS theSLFS, OpDelegate theOD, ref FError error)
        {
            byte[] data = theSLFS.ContentsOfFileAtRelativePath(theRelativePath, null, theOD, ref error);
            if (data == null)
            {
                return null;
            }

            using (var snStream = new MemoryStream(data))
            {
                using (var decryptedStream = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE))
                {
                    using (var inflatedStream = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE))
                    {
                        if (theDecryptor != null)
                        {
                            if (!theDecryptor.Decrypt(snStream, "encrypted snapshot", 0, snStream.Length, true, decryptedStream, ref error))
                            {
                                log.Debug("failed to decrypt " + theRelativePath);
                                return null;
                            }
                        }
                        else
                        {
                            // theDecryptor == null, so it's hopefully not encrypted. Check:
                            if (data.Length >= 4)
                            {
                                // A file that starts with "ARQO" is treated as encrypted and
                                // refused with the encrypted-but-no-key error.
                                var first4 = data.Take(4);
                                if (Encoding.UTF8.GetString(first4.ToArray()).Equals("ARQO"))
                                {
                                    error = new FError(GetErrorDomain(), SNAPSHOT_ERROR_CODE.SNAPSHOT_IS_ENCRYPTED_BUT_NO_KEY_SET, "no encryption password given");
                                    return null;
                                }
                            }

                            // Boy this is a little gross.
                            if (!Streams.CopyFromStreamToStream(snStream, "memory stream", decryptedStream, "memory stream", ref error))
                            {
                                return null;
                            }
                        }

                        // Writing leaves the position at the end; rewinding lets LZ4Inflate read
                        // from the start.
                        decryptedStream.Position = 0;

                        if (!Streams.LZ4Inflate(decryptedStream, inflatedStream, ref error))
                        {
                            return null;
                        }

                        try
                        {
                            // The Snapshot constructor runs inside the try, so a missing required
                            // key is reported as POOR_DATA, the same as malformed JSON.
                            JObject json = JObject.Parse(Encoding.UTF8.GetString(inflatedStream.ToArray()));
                            return new Snapshot(json);
                        }
                        catch (System.Exception e)
                        {
                            error = new FError(GetErrorDomain(), SNAPSHOT_ERROR_CODE.POOR_DATA, e.Message);
                            return null;
                        }
                    }
                }
            }
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Newest-first list shared by all queries. Init sets it once; afterwards only
        /// RemoveSnapshotWithRelativePath, or callers holding the list, change it.
        /// </summary>
        List<Snapshot> _reverseChronoSnapshots;
    }
}
