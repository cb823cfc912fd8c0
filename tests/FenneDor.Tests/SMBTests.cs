using System;
using System.Text;
using Xunit;

namespace Selrinor.Tests {
    /// <summary>
    /// Needs a local smbd sharing FENNEDOR_SMB_SHARE ("//127.0.0.1/name") with FENNEDOR_SMB_USER
    /// and FENNEDOR_SMB_PASSWORD, as .ci/run starts one; skipped where FENNEDOR_SMB_SHARE is not set.
    /// </summary>
    public class SMBFactAttribute : FactAttribute {
        public SMBFactAttribute() {
            if (Environment.GetEnvironmentVariable("FENNEDOR_SMB_SHARE") == null) {
                Skip = "FENNEDOR_SMB_SHARE not set: no local smbd (see README)";
            }
        }
    }

    /// <summary>
    /// In the "Agent" collection: secrets are encrypted with the PasswordCryptor that the agent's
    /// start initializes, once for the process.
    /// </summary>
    [Collection("Agent")]
    public class SMBTests {
        public SMBTests(AgentFixture theAgent) {
        }

        [SMBFact]
        public void ShareStorageWritesListsReadsARangeAndDeletes() {
            string share = Environment.GetEnvironmentVariable("FENNEDOR_SMB_SHARE");
            StorageLocation sl = new StorageLocation();
            sl.DbId = 900000000 + new Random().Next(1000000);
            sl.ProviderType = ProviderType.FOLDER;
            sl.Path = share + ":/fennedor-smb-" + Guid.NewGuid().ToString("N");
            FError error = null;
            try {
                // Stored as SaveNetworkVolume stores a share: the volume, its password a secret.
                Assert.True(new NetworkVolume(share, "smb", Environment.GetEnvironmentVariable("FENNEDOR_SMB_USER"), true).Save(ref error), error?.Description);
                Assert.True(Secret.NewPasswordForUNCPath(Environment.GetEnvironmentVariable("FENNEDOR_SMB_PASSWORD"), share).Save(ref error), error?.Description);
                StorageLocationFS slfs = StorageLocationFS.New(sl, null, ref error);
                Assert.True(slfs != null, error?.Description);
                Assert.True(slfs.CreateFile("test pack", Encoding.ASCII.GetBytes("pack contents"), "/plan/blobpacks/ab/cdef.pack", null, null, null, null, null, ref error) != null, error?.Description);
                Assert.Equal(new[] { "cdef.pack" }, slfs.ItemsByName("/plan/blobpacks/ab", null, ref error).Keys);
                Assert.Equal("contents", Encoding.ASCII.GetString(slfs.ContentsOfRange(5, 8, "/plan/blobpacks/ab/cdef.pack", null, null, ref error)));
                Assert.True(slfs.RemoveFileAtRelativePath("/plan/blobpacks/ab/cdef.pack", null, null, ref error), error?.Description);
                Assert.Empty(slfs.ItemsByName("/plan/blobpacks/ab", null, ref error));
            } finally {
                NetworkVolume.DeleteWithUNCPath(share, ref error);
                Secret.DeleteExistingPasswordForUNCPath(share, ref error);
            }
        }
    }
}
