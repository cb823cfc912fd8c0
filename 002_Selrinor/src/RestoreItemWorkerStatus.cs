/*
 * Holds one worker's cumulative byte and file counts for reporting.
 */
namespace Selrinor
{
	public class RestoreItemWorkerStatus
	{
		public long TotalBytesProcessed { get; set; }
		public long TotalFilesProcessed { get; set; }

		public RestoreItemWorkerStatus() {
		}
	}
}
