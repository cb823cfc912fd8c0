/*
 * Defines the recall-on-data-access attribute bit and the Stat interface, whose nullable,
 * error-reporting queries let callers describe drives, directories and files through one shape.
 */
using System;

namespace Selrinor
{
    internal static class StatConstants
    {
        internal const UInt32 FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x00400000; // Using value from https://docs.microsoft.com/en-us/windows/desktop/fileio/file-attribute-constants
    }
    public interface Stat
    {
        string Name();
        ulong Length();
        bool IsDirectory();
        bool? IsReparsePoint(ref FError error);
        bool? IsDataless(ref FError error);
        DateTime? LastWriteTimeUtc(ref FError error);
        DateTime? CreationTimeUtc(ref FError error);
    }
}
