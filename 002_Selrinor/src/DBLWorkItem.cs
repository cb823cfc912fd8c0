using System.Collections.Generic;

namespace Selrinor
{
    /// <summary>
    /// One step of a BackupSetDBLoader load. Process returns the work items it leads to (an empty
    /// list when there are none), or null with error set; error code -2 means something it needs
    /// isn't there.
    /// </summary>
    public interface DBLWorkItem
    {
        List<DBLWorkItem> Process(BufferSet theBufferSet, BackupSetDBLoader theLoader, BackupSetDBLoaderDelegate theDelegate, BlobLocReader theBlobLocReader, ArqDatabase db, OpDelegate theOD, ref FError error);
    }
}
