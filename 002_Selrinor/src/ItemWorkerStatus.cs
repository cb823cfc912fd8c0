/*
 * Holds byte and file counts for scanned and uploaded items; Copy returns an independent snapshot
 * whose counters do not follow later changes to the original.
 */
namespace Selrinor
{
    public class ItemWorkerStatus
    {
        public long CountOfBytesScanned { get; set; }
        public long CountOfFilesScanned { get; set; }
        public long CountOfBytesUploaded { get; set; }
        public long CountOfFilesUploaded { get; set; }

        public ItemWorkerStatus Copy()
        {
            ItemWorkerStatus wsCopy = new ItemWorkerStatus();
            wsCopy.CountOfBytesScanned = CountOfBytesScanned;
            wsCopy.CountOfFilesScanned = CountOfFilesScanned;
            wsCopy.CountOfBytesUploaded = CountOfBytesUploaded;
            wsCopy.CountOfFilesUploaded = CountOfFilesUploaded;
            return wsCopy;
        }
    }
}
