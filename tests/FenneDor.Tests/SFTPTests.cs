using System;
using System.IO;
using System.Linq;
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
        [SFTPFact]
        public void SFTPStorageWritesListsReadsAndClosesADroppedConnectionItself() {
            StorageLocation sl = new StorageLocation();
            sl.DbId = 900000000 + new Random().Next(1000000);
            sl.ProviderType = ProviderType.SFTP;
            sl.Hostname = "localhost";
            sl.Port = long.Parse(Environment.GetEnvironmentVariable("FENNEDOR_SFTP_PORT"));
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
                string port = ":" + sl.Port.Value.ToString("X4");
                Assert.Empty(File.ReadAllLines("/proc/net/tcp").Concat(File.ReadAllLines("/proc/net/tcp6"))
                    .Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Where(f => f[2].EndsWith(port) && f[3] == "01"));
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
