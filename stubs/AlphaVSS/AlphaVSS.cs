// Stand-in for the AlphaVSS.Common assembly (namespace Alphaleonis.Win32.Vss), which is not served here.
// Volume shadow copies are a Windows OS service. This keeps only the members VSSVolume.cs calls, and
// GetVssFactory reports VSS unavailable, so VSSVolume.New fails with an error and the backup takes its
// own no-VSS path ("Continuing without VSS").
using System;

namespace Alphaleonis.Win32.Vss {
    public enum VssSnapshotContext {
        Backup = 0
    }

    public enum VssBackupType {
        Full = 1
    }

    public class VssSnapshotProperties {
        public string SnapshotDeviceObject { get; private set; }
    }

    public interface IVssBackupComponents : IDisposable {
        void InitializeForBackup(string bcDocumentXml);
        void SetContext(VssSnapshotContext context);
        void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport);
        Guid StartSnapshotSet();
        Guid AddToSnapshotSet(string volumeName, Guid providerId);
        void PrepareForBackup();
        void DoSnapshotSet();
        VssSnapshotProperties GetSnapshotProperties(Guid snapshotId);
        void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete);
    }

    public interface IVssFactory {
        IVssBackupComponents CreateVssBackupComponents();
    }

    public class VssFactoryProvider {
        public static VssFactoryProvider Default { get; } = new VssFactoryProvider();

        public IVssFactory GetVssFactory() {
            throw new PlatformNotSupportedException("Volume Shadow Copy Service is not available on this system");
        }
    }

    public class VssException : Exception {
        public VssException(string message) : base(message) {
        }
    }

    public class VssVolumeNotSupportedException : VssException {
        public VssVolumeNotSupportedException(string message) : base(message) {
        }
    }

    public class VssVolumeNotSupportedByProviderException : VssException {
        public VssVolumeNotSupportedByProviderException(string message) : base(message) {
        }
    }

    public class VssSnapshotSetInProgressException : VssException {
        public VssSnapshotSetInProgressException(string message) : base(message) {
        }
    }
}
