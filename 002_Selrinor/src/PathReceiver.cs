/*
 * A receiver that keeps only the path of each S3 object reported to it, in arrival order, and
 * always returns true.
 */
using System.Collections.Generic;
namespace Selrinor
{
	public class PathReceiver : S3Receiver
	{
		private List<string> paths;
		public PathReceiver() {
			paths = new List<string>();
		}
		public List<string> Paths {
			get {
                return paths;
			}
		}
		public bool ReceiveS3ObjectMetadata(S3ObjectMetadata md, ref FError error) {
			paths.Add(md.Path);
			return true;
		}
	}
}
