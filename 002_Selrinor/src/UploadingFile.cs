/*
 * Holds an immutable description of one file being uploaded: path description, file name and size.
 * Two instances are equal when all three match.
 */
using System;

namespace Selrinor
{
    public class UploadingFile
    {
        public UploadingFile(string thePathDescription, string theFileName, ulong theSize)
        {
            PathDescription = thePathDescription;
            FileName = theFileName;
            FileSize = theSize;
        }

        public string PathDescription { get; private set; }
        public string FileName { get; private set; }
        public ulong FileSize { get; private set; }

        // Object overrides

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is UploadingFile))
            {
                return false;
            }
            UploadingFile other = (UploadingFile)obj;
            if (!this.PathDescription.Equals(other.PathDescription) || !this.FileName.Equals(other.FileName) || this.FileSize != other.FileSize)
            {
                return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Hashing only the path description agrees with Equals, since equal instances always
            // have equal path descriptions.
            return this.PathDescription.GetHashCode();
        }
    }
}
