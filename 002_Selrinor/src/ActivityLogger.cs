/*
 * Keeps a per-activity text log and copies it to a storage location. A factory method picks the
 * local directory and name prefix for the activity kind. WriteLine hands each timestamped line to
 * a private dispatch queue, whose events are processed on a dedicated background thread, and the
 * log file is opened lazily on the first write. SaveToStorageLocation rereads the local file in
 * chunks of up to MAX_CHUNK_SIZE bytes, LZ4-compresses each chunk, encrypts it when an encryptor
 * is given and uploads it as a numbered page under RemoteLogDir. Dispose stops the queue and
 * closes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using log4net;

namespace Selrinor {
    public class ActivityLogger : IDisposable {
        /// <summary>
        /// The size in bytes of each uncompressed chunk read from the local log, so each remote
        /// page holds at most this much log text before compression.
        /// </summary>
        public static long MAX_CHUNK_SIZE = 10000000;

        /// <summary>
        /// The four factory methods differ only in the local log directory and the activity name
        /// used in the file name.
        /// </summary>
        public static ActivityLogger NewBackupLogger(string theBackupSetUUID,
                                                     DateTime theStartDateUtc,
                                                     string theActivityUUID) {
            return new ActivityLogger(FenneDorConstants.Shared.BackupLogsDir, "backup", theBackupSetUUID,
                                      theStartDateUtc, theActivityUUID);
        }

        public static ActivityLogger NewRestoreLogger(string theBackupSetUUID, DateTime theStartDateUtc,
                                                      string theActivityUUID) {
            return new ActivityLogger(FenneDorConstants.Shared.RestoreLogsDir, "restore", theBackupSetUUID,
                                      theStartDateUtc, theActivityUUID);
        }

        public static ActivityLogger NewDeleteLogger(string theBackupSetUUID, DateTime theStartDateUtc,
                                                     string theActivityUUID) {
            return new ActivityLogger(FenneDorConstants.Shared.DeleteLogsDir, "delete", theBackupSetUUID,
                                      theStartDateUtc, theActivityUUID);
        }

        public static ActivityLogger NewDownloadLogger(string theBackupSetUUID, DateTime theStartDateUtc,
                                                       string theActivityUUID) {
            return new ActivityLogger(FenneDorConstants.Shared.DownloadLogsDir, "download", theBackupSetUUID,
                                      theStartDateUtc, theActivityUUID);
        }

        public string GetErrorDomain() {
            return "ActivityLoggerErrorDomain";
        }

        /// <summary>
        /// The write runs as a work item on _queue instead of directly on the caller's thread. Any
        /// failure is logged inside the work item and never reaches the caller.
        /// </summary>
        public void WriteLine(string theLine) {
            _queue.ProcessSync(() => {
                try {
                    // The file is opened on first use. If the directory or path step fails, the
                    // method returns with _fileStream still null, so the next WriteLine tries to
                    // open the file again.
                    if (_fileStream == null) {
                        FError error = null;
                        if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(LocalLogPath, ref error)) {
                            log.Error("failed to create directory: " + error.Description);
                            return;
                        }

                        string windowsLogPath = Strings.GetWindowsPath(LocalLogPath, ref error);
                        if (windowsLogPath == null) {
                            log.Error("invalid path " + LocalLogPath + ": " + error.Description);
                            return;
                        }

                        // Append keeps the text of an existing file at this path. FileShare.Read
                        // lets other readers, such as the upload in SaveToStorageLocation, open
                        // the file while it is held open here.
                        _fileStream = new FileStream(windowsLogPath, FileMode.Append, FileAccess.Write, FileShare.Read);
                        _space = Encoding.UTF8.GetBytes(" ");
                        _newline = Encoding.UTF8.GetBytes("\n");
                    }

                    // Each line is prefixed with local time as day, abbreviated month, year,
                    // 24-hour time and UTC offset, then one space, and ends with a single "\n".
                    string now = DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss zzz");
                    byte[] nowData = Encoding.UTF8.GetBytes(now);
                    byte[] lineData = Encoding.UTF8.GetBytes(theLine);
                    log.Info(now + " " + theLine);
                    _fileStream.Write(nowData, 0, nowData.Length);
                    _fileStream.Write(_space, 0, _space.Length);
                    _fileStream.Write(lineData, 0, lineData.Length);
                    _fileStream.Write(_newline, 0, _newline.Length);

                    // Flushing after every line keeps the file on disk complete up to the last
                    // written line for readers such as the upload.
                    _fileStream.Flush();
                }
                catch (Exception e) {
                    log.Debug(e);
                    log.Error("error writing to " + LocalLogPath + ": " + e.Message);
                }
            });
        }

        public string LocalLogPath { get; private set; }
        public string RemoteLogDir { get; private set; }
        public string ActivityUUID { get; private set; }

        /// <summary>
        /// Returns true after uploading every non-empty chunk. On failure it returns false with
        /// error set, including when an exception occurs. A page whose remote file already has the
        /// same size as the new bytes is not uploaded again, so repeated calls mostly send new or
        /// grown pages.
        /// </summary>
        public bool SaveToStorageLocation(
            StorageLocationFS theSLFS,
            DateTime? theRetainUntilUtc,
            Decryptor theDecryptor,
            Encryptor theEncryptor,
            DataTransferDelegate theDTD,
            ref FError error) {
            FileStream inputStream = null;
            try {
                // Lists the existing remote pages once. Later steps use this listing to pick an
                // encryption header and to skip pages already uploaded.
                Dictionary<string, Item> itemsByName = theSLFS.ItemsByName(RemoteLogDir, null, ref error);
                if (itemsByName == null) {
                    return false;
                }

                BufferSet bufferSet = new BufferSet();

                byte[] encryptedMasterIV = null;
                byte[] encryptedObjectIV = null;

                // When both an encryptor and a decryptor are given and pages already exist, the
                // header of the first existing item in sorted name order is read and its two
                // encrypted IVs are reused for every page written below. Page numbers are
                // zero-padded, so "_page00000" sorts before "_page00001".
                if (theDecryptor != null && theEncryptor != null && itemsByName.Count > 0) {
                    List<string> itemNames = new List<string>(itemsByName.Keys);
                    itemNames.Sort();
                    string item0Name = itemNames[0];
                    Item item0 = itemsByName[item0Name];
                    string item0RelPath = Strings.GetStringByAppendingPathComponent(RemoteLogDir, item0Name);
                    using (MemoryStream ms = new MemoryStream()) {
                        if (!theSLFS.ReadContentsOfRange(0, (long) item0.FileSize, item0RelPath, ms, null, null,
                                                         ref error)) {
                            return false;
                        }

                        if (!theDecryptor.MasterIVDataIVAndSymmetricKeyFromEncryptedObjectHeader(ms,
                                                                                                 ref encryptedMasterIV,
                                                                                                 ref encryptedObjectIV,
                                                                                                 ref error)) {
                            return false;
                        }
                    }
                }

                // The stat is used only for the expected length shown in the early-EOF warning.
                Stat stat = FileManager.SharedFileManager.GetStat(LocalLogPath, ref error);
                if (stat == null) {
                    return false;
                }

                inputStream =
                    FileManager.SharedFileManager.CreateFileInputStream(LocalLogPath, ref error) as FileStream;
                if (inputStream == null) {
                    return false;
                }

                int page = 0;
                BlockChunker chunker = new BlockChunker(inputStream, MAX_CHUNK_SIZE);
                while (true) {
                    // null means the chunker failed, false means the file is used up.
                    bool? ret = chunker.HasMoreChunks(ref error);
                    if (ret == null) {
                        return false;
                    }

                    if (!ret.Value) {
                        break;
                    }

                    FError err = null;

                    // The shared buffers are reset before each chunk so no bytes from the previous
                    // page remain.
                    Streams.SetLengthAndPositionToZero(bufferSet.PlainTextBuffer);
                    if (!chunker.ReadChunkIntoBuffer(bufferSet.PlainTextBuffer, ref err)) {
                        // A failed read whose error code is anything other than -4 is taken as an
                        // early end of file: a warning is logged and the loop stops, and the
                        // method still returns true. Code -4 aborts the save with that error.
                        if (err.Code != -4) {
                            FError err2 = null;
                            log.Warn("EOF on " + Strings.GetWindowsPath(LocalLogPath, ref err2) + " (expected " + stat.Length().ToString() + " bytes)");
                            break;
                        }

                        error = err;
                        return false;
                    }

                    // An empty chunk writes no page, but the page number still goes up below.
                    if (bufferSet.PlainTextBuffer.Length > 0) {
                        Streams.SetLengthAndPositionToZero(bufferSet.CompressedBuffer);
                        if (!Streams.LZ4Deflate(bufferSet.PlainTextBuffer, bufferSet.CompressedBuffer, ref error)) {
                            return false;
                        }

                        MemoryStream toWriteStream = bufferSet.CompressedBuffer;
                        
                        if (theEncryptor != null) {
                            Streams.SetLengthAndPositionToZero(bufferSet.EncryptedCompressedBuffer);
                            // With IVs from an existing page, the Encrypt overload that takes them
                            // is used. Otherwise the overload without IVs is called.
                            if (encryptedMasterIV != null && encryptedObjectIV != null) {
                                if (!theEncryptor.Encrypt(bufferSet.CompressedBuffer,
                                                          "activity log",
                                                          0,
                                                          bufferSet.CompressedBuffer.Length,
                                                          true,
                                                         encryptedMasterIV,
                                                         encryptedObjectIV,
                                                          bufferSet.EncryptedCompressedBuffer,
                                                          ref error)) {
                                    return false;
                                }
                            }
                            else if (!theEncryptor.Encrypt(bufferSet.CompressedBuffer,
                                                           "activity log",
                                                           0,
                                                           bufferSet.CompressedBuffer.Length,
                                                           true,
                                                           bufferSet.EncryptedCompressedBuffer,
                                                           ref error)) {
                                return false;
                            }

                            toWriteStream = bufferSet.EncryptedCompressedBuffer;
                        }

                        // The page number is padded to five digits, so page 7 of an activity
                        // becomes "<ActivityUUID>_page00007.dat".
                        string itemName = ActivityUUID + "_page" + page.ToString("D5") + ".dat";
                        Item existingItem = null;
                        if (itemsByName.ContainsKey(itemName)) {
                            existingItem = itemsByName[itemName];
                        }

                        // The size check compares the compressed, and possibly encrypted, byte
                        // count against the remote file. A page that changed content but kept
                        // exactly the same size is therefore not replaced.
                        if (existingItem != null && (long) existingItem.FileSize == toWriteStream.Length) {
                            log.Debug("not replacing log page " + page.ToString());
                        }
                        else {
                            string relPath = Strings.GetStringByAppendingPathComponent(RemoteLogDir, itemName);
                            if (theSLFS.CreateFile(toWriteStream,
                                                   "activity log page " + page.ToString(),
                                                   0,
                                                   toWriteStream.Length,
                                                   relPath,
                                                   "STANDARD",
                                                   theRetainUntilUtc,
                                                   null,
                                                   null,
                                                   null,
                                                   ref error) == null) {
                                return false;
                            }
                        }
                    }

                    // Advancing the page number for every chunk keeps page n tied to the n-th
                    // MAX_CHUNK_SIZE slice of the local file.
                    ++page;
                }
            }
            catch (Exception e) {
                log.Debug("error writing activity log to storage location: " + e.ToString());
                error = new FError(GetErrorDomain(), -1, "Error writing activity log to storage location: " + e.Message);
                return false;
            }
            finally {
                if (inputStream != null) {
                    inputStream.Dispose();
                }
            }

            return true;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private DispatchQueue _queue;
        private FileStream _fileStream;
        private byte[] _space;
        private byte[] _newline;

        /// <summary>
        /// Stops the queue before closing the file stream, and drops both references.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                _queue.Stop();
                _queue = null;
                if (_fileStream != null) {
                    _fileStream.Dispose();
                    _fileStream = null;
                }
            }
        }

        /// <summary>
        /// The local file name carries the creation time in centiseconds, padded to 14 digits. For
        /// example, 12.345 seconds gives 1234, written as "00000000001234". The remote directory is
        /// instead keyed by the activity's start time.
        /// </summary>
        private ActivityLogger(string theDir,
                               string theActivityName,
                               string theBackupSetUUID,
                               DateTime theStartDateUtc,
                               string theActivityUUID) {
            ulong centiseconds = (ulong) (Dates.TimeIntervalSince1970(DateTime.UtcNow) * 100);
            LocalLogPath = theDir + "/" + theActivityName + "-" + centiseconds.ToString("D14") + "-" + theActivityUUID;

            // Takes the first five of the twelve padded digits of the start time in whole seconds,
            // so all starts within the same block of 10^7 seconds share one directory. For
            // example, 123456789 seconds pads to "000123456789" and keeps "00012".
            string startTime = ((ulong) Dates.TimeIntervalSince1970(theStartDateUtc)).ToString("D12").Substring(0, 5);
            RemoteLogDir = "/" + theBackupSetUUID + "/activitylogs/" + startTime + "/" + theActivityUUID;

            ActivityUUID = theActivityUUID;

            _queue = new DispatchQueue();
            // A single background thread runs ProcessEvents for _queue. Being a background thread,
            // it does not keep the process alive. Its name carries the activity UUID.
            Thread thread = new Thread(new ThreadStart(() => { _queue.ProcessEvents(); })) {
                IsBackground = true,
                Name = "ActivityLogger " + theActivityUUID
            };
            thread.Start();
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
