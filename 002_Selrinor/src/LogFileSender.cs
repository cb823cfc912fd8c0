/*
 * Bundles the agent's log files into one gzip-compressed buffer in memory and hands it to
 * ArqService.SendLog. The file names listed in the logs directory are sorted, and each file's
 * whole contents are read into memory in that order. The bundle is rewound only after the gzip
 * stream is closed. A failure while listing or reading a file returns false with the error from
 * the failing call, and nothing is sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace Selrinor {
    /// <summary>
    /// Sends the agent's log files to support (ArqService.SendLog): one gzip stream holding the
    /// reply address, then each file of AgentLogsDir under a header line with its name.
    /// </summary>
    public class LogFileSender {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public bool SendAgentLogFilesWithEmailAddress(string theEmailAddress, ref FError error) {
            string logsDir = FenneDorConstants.Shared.AgentLogsDir;
            List<string> names = FileManager.SharedFileManager.GetContentsOfDirectory(logsDir, ref error);
            if (names == null) {
                return false;
            }
            // An ordinal sort gives a fixed order whatever order the directory listing returns.
            // For example, "B.log" comes before "a.log" because uppercase letters have lower code
            // points.
            names.Sort(StringComparer.Ordinal);
            using (MemoryStream bundle = new MemoryStream()) {
                // leaveOpen is true so that disposing the gzip stream flushes its last compressed
                // block without closing bundle, which is still read afterwards.
                using (GZipStream gzip = new GZipStream(bundle, CompressionMode.Compress, true)) {
                    byte[] header = Encoding.UTF8.GetBytes("emailAddress: " + theEmailAddress + "\n");
                    gzip.Write(header, 0, header.Length);
                    foreach (string name in names) {
                        string path = Strings.GetStringByAppendingPathComponent(logsDir, name);
                        using (MemoryStream contents = new MemoryStream()) {
                            if (!FileManager.SharedFileManager.GetContentsOfFile(path, contents, ref error)) {
                                // Returning here disposes the gzip and bundle streams on the way
                                // out, so the partly built bundle is dropped and SendLog is never
                                // called.
                                return false;
                            }
                            // The count is the number of bytes actually read into the buffer. A
                            // 1200-byte agent.log gives the line "\n==== agent.log (1200 bytes)
                            // ====\n".
                            byte[] fileHeader = Encoding.UTF8.GetBytes("\n==== " + name + " (" + contents.Length + " bytes) ====\n");
                            gzip.Write(fileHeader, 0, fileHeader.Length);
                            // WriteTo copies the whole buffer whatever its Position is, so the
                            // buffer does not need rewinding after the read.
                            contents.WriteTo(gzip);
                        }
                    }
                }
                // This only runs after the inner using block has disposed the gzip stream, which
                // is when the compressed data is complete. The stream is rewound so SendLog reads
                // from its start, and bundle.Length is then the compressed size.
                bundle.Position = 0;
                log.Info("sending " + names.Count + " agent log files (" + bundle.Length + " bytes compressed)");
                return new ArqService().SendLog(bundle, ref error);
            }
        }
    }
}
