using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace Selrinor.Tests {
    /// <summary>
    /// Needs a local sshd taking the current user's key FENNEDOR_SFTP_KEY on port
    /// FENNEDOR_SFTP_PORT, as .ci/run starts one; skipped where FENNEDOR_SFTP_KEY is not set.
    /// </summary>
    public class SFTPFactAttribute : FactAttribute {
        public SFTPFactAttribute() {
            if (Environment.GetEnvironmentVariable("FENNEDOR_SFTP_KEY") == null) {
                Skip = "FENNEDOR_SFTP_KEY not set: no local sshd (see README)";
            }
        }
    }

    public class SFTPTests {
        private static readonly long Port = long.Parse(Environment.GetEnvironmentVariable("FENNEDOR_SFTP_PORT") ?? "22");

        /// <summary>
        /// This process's established connections to the sshd.
        /// </summary>
        private static int OpenConnections() {
            string port = ":" + Port.ToString("X4");
            return File.ReadAllLines("/proc/net/tcp").Concat(File.ReadAllLines("/proc/net/tcp6"))
                .Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Count(f => f[2].EndsWith(port) && f[3] == "01");
        }

        /// <summary>
        /// The collector finalizes connections still pooled when the process ends, and SSH.NET throws
        /// when it disconnects on the finalizer thread: only Dispose() closes a connection.
        /// </summary>
        [SFTPFact]
        public void TheFinalizerPathLeavesTheConnectionForDisposeToClose() {
            FError error = null;
            int before = OpenConnections();
            PooledSFTPServerImpl pooled = PooledSFTPServerImpl.New("localhost", Port, Environment.UserName, null, Environment.GetEnvironmentVariable("FENNEDOR_SFTP_KEY"), null, ref error);
            Assert.True(pooled != null, error?.Description);
            object server = typeof(PooledSFTPServerImpl).GetField("_server", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pooled);
            foreach (object disposable in new[] { server, pooled }) {
                disposable.GetType().GetMethod("Dispose", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(disposable, new object[] { false });
                Assert.Equal(before + 1, OpenConnections());
            }
            pooled.Dispose();
            Assert.Equal(before, OpenConnections());
        }

        [SFTPFact]
        public void SFTPStorageWritesListsReadsAndClosesADroppedConnectionItself() {
            StorageLocation sl = new StorageLocation();
            sl.DbId = 900000000 + new Random().Next(1000000);
            sl.ProviderType = ProviderType.SFTP;
            sl.Hostname = "localhost";
            sl.Port = Port;
            sl.Username = Environment.UserName;
            sl.PrivateKeyPath = Environment.GetEnvironmentVariable("FENNEDOR_SFTP_KEY");
            sl.Path = Path.Combine(Path.GetTempPath(), "fennedor-sftp-" + Guid.NewGuid().ToString("N"));
            try {
                FError error = null;
                StorageLocationFS slfs = StorageLocationFS.New(sl, null, ref error);
                Assert.True(slfs != null, error?.Description);
                Assert.True(slfs.CreateFile("test pack", Encoding.ASCII.GetBytes("pack contents"), "/plan/blobpacks/ab/cdef.pack", null, null, null, null, null, ref error) != null, error?.Description);
                Assert.Equal(new[] { "cdef.pack" }, slfs.ItemsByName("/plan/blobpacks/ab", null, ref error).Keys);
                Assert.Equal("pack contents", Encoding.ASCII.GetString(slfs.ContentsOfFileAtRelativePath("/plan/blobpacks/ab/cdef.pack", null, null, ref error)));

                // The backup's free-space check drops its connection from the pool: the pool closes
                // it then, or the finalizer thread would, and SSH.NET throwing there ends the process.
                Assert.NotNull(slfs.FreeBytesAtRelativePath("/", ref error));
                Assert.Equal(0, OpenConnections());
                GC.Collect();
                GC.WaitForPendingFinalizers();
            } finally {
                if (Directory.Exists(sl.Path)) {
                    Directory.Delete(sl.Path, true);
                }
            }
        }
    }
}
