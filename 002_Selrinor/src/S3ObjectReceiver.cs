/*
 * A receiver that keeps every S3ObjectMetadata reported to it, in arrival order, and always
 * returns true.
 */
using System.Collections.Generic;
namespace Selrinor
{
	public class S3ObjectReceiver : S3Receiver
	{
		private List<S3ObjectMetadata> objects = new List<S3ObjectMetadata>();
		public List<S3ObjectMetadata> Objects {
            get {
                return objects;
			}
		}
		public bool ReceiveS3ObjectMetadata(S3ObjectMetadata md, ref FError error) {
			objects.Add(md);
			return true;
		}
	}
}
