/*
 * Reads and writes NTFS reparse points through raw DeviceIoControl calls on handles opened with
 * CreateFile. Each entry point first turns the caller's path into a Windows path via
 * Strings.GetWindowsPath and opens the entry itself rather than what it points to. ReadReparseTag
 * and Read then fetch its reparse buffer; CreateSymlink, CreateMountPoint and Create fill a
 * struct, marshal it into unmanaged memory and set it. Exceptions raised while opening or
 * controlling the entry are caught and reported through the ref FError with domain
 * ReparsePointErrorDomain, and the method returns false or null. The three private structs mirror
 * the on-disk layout: an 8-byte header followed by tag-specific bytes.
 */
using System;
using System.IO;
using System.Text;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Alphaleonis.Win32.Filesystem;
using Alphaleonis.Win32.Network;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using Path = Alphaleonis.Win32.Filesystem.Path;

//GetFinalPathNameByHandle
//https://msdn.microsoft.com/en-us/library/windows/desktop/aa364962(v=vs.85).aspx

//GetVolumeNameForVolumeMountPoint
//https://msdn.microsoft.com/en-us/library/windows/desktop/aa364994(v=vs.85).aspx

//GetVolumePathName
//https://msdn.microsoft.com/en-us/library/windows/desktop/aa364996(v=vs.85).aspx

namespace Selrinor
{
    /// <summary>
    /// All members are static; the class holds no instance state, only the shared logger and
    /// constants.
    /// </summary>
    public class ReparsePoint
    {
        /// <summary>
        /// SetLastError = true is what lets the failure paths read a meaningful code from
        /// Marshal.GetLastWin32Error right after this call returns false.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeviceIoControl(
            IntPtr hDevice,
            uint dwIoControlCode,
            IntPtr InBuffer,
            int nInBufferSize,
            IntPtr OutBuffer,
            int nOutBufferSize,
            out int pBytesReturned,
            IntPtr lpOverlapped);
        
        /// <summary>
        /// Generic layout: the 4-byte tag, 2-byte length and 2 reserved bytes form the 8-byte
        /// header, and DataBuffer holds the tag-specific bytes. Read unpacks into this struct and
        /// Create packs from it, so bytes returned by Read can be handed back to Create with the
        /// same tag.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct REPARSE_DATA_BUFFER
        {
            public uint ReparseTag;
            /// <summary>
            /// Counts only the bytes after the 8-byte header, which is why every create method adds
            /// 8 when sizing the DeviceIoControl input.
            /// </summary>
            public ushort ReparseDataLength;
            public ushort Reserved;
            /// <summary>
            /// 0x3ff0 is 16368 bytes, so the marshaled struct is 8 + 16368 = 16376 bytes and fits
            /// inside the 16384-byte block that reads are copied from.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0x3ff0)]
            public byte[] DataBuffer;
        }
        
        /// <summary>
        /// Symbolic-link layout: after the common header come four 2-byte name fields and a 4-byte
        /// Flags field, 12 bytes in all, which CreateSymlink adds into ReparseDataLength ahead of
        /// the names.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SYMLINK_REPARSE_DATA_BUFFER
        {
            public uint ReparseTag;
            public ushort ReparseDataLength;
            public ushort Reserved;
            /// <summary>
            /// Offsets and lengths are in bytes, measured from the start of PathBuffer rather than
            /// from the start of the struct.
            /// </summary>
            public ushort SubstituteNameOffset;
            public ushort SubstituteNameLength;
            public ushort PrintNameOffset;
            public ushort PrintNameLength;
            /// <summary>
            /// Holds SYMLINK_FLAG_RELATIVE when the target is to be resolved relative to the link's
            /// own directory, otherwise 0.
            /// </summary>
            public uint Flags;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0x3ff0)]
            public byte[] PathBuffer;
        }
        
        /// <summary>
        /// Mount-point layout: the same as the symlink one but without Flags, so its fixed part
        /// after the header is 8 bytes instead of 12.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MOUNT_POINT_REPARSE_DATA_BUFFER
        {
            public uint ReparseTag;
            public ushort ReparseDataLength;
            public ushort Reserved;
            public ushort SubstituteNameOffset;
            public ushort SubstituteNameLength;
            public ushort PrintNameOffset;
            public ushort PrintNameLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0x3ff0)]
            public byte[] PathBuffer;
        }
        
        /// <summary>
        /// Returns a SafeFileHandle, so the using blocks below close the handle on every exit path;
        /// on failure CreateFile yields an invalid handle instead of throwing.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(String filename,
            FileAccess access,
            FileShare share,
            IntPtr securityAttributes,
            FileMode creationDisposition,
            uint flagsAndAttributes,
            IntPtr templateFile);
        
        // CreateFile flags
        //https://msdn.microsoft.com/en-us/library/windows/desktop/aa363858(v=vs.85).aspx
        private const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
        /// <summary>
        /// OPEN_REPARSE_POINT opens the link or mount point itself instead of following it, and
        /// BACKUP_SEMANTICS is needed for CreateFile to open a directory at all; every CreateFile
        /// call here passes both.
        /// </summary>
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        
        //https://msdn.microsoft.com/en-us/library/windows/desktop/aa364571(v=vs.85).aspx
        private const int FSCTL_SET_REPARSE_POINT = 0x000900A4;
        /// <summary>
        /// DeviceIoControl codes: GET fills an output buffer with the entry's reparse data, and SET
        /// takes a filled buffer as input.
        /// </summary>
        private const int FSCTL_GET_REPARSE_POINT = 0x000900A8;

        //https://msdn.microsoft.com/en-us/library/windows/desktop/aa365511(v=vs.85).aspx
        public const uint IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003;
        public const uint IO_REPARSE_TAG_SYMLINK     = 0xA000000C;
        public const uint IO_REPARSE_TAG_DEDUP       = 0x80000013;
        public const uint IO_REPARSE_TAG_APPEXECLINK = 0x8000001B;
        public const uint IO_REPARSE_TAG_CLOUD       = 0x9000001A;
        /// <summary>
        /// Cloud tags differ only in bits 12-15; clearing those bits with this mask lets
        /// IsCloudReparseTag treat the whole family as one tag.
        /// </summary>
        public const uint IO_REPARSE_TAG_CLOUD_MASK  = 0xFFFF0FFF;

        //https://msdn.microsoft.com/en-us/library/windows/desktop/aa365511(v=vs.85).aspx
        private const uint SYMLINK_FLAG_RELATIVE = (uint) 0x00000001;
        
        /// <summary>
        /// 16 KB: the size of the unmanaged block used for reads, and the base from which the
        /// 0xc-smaller name and data arrays are sized.
        /// </summary>
        private const int MAX_REPARSE_BUFFER_SIZE = 16 * 1024;
        
        /// <summary>
        /// Shared static logger named after this class, used only at Debug level for tags, byte
        /// counts and create steps.
        /// </summary>
        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Masks out bits 12-15 and compares the result with the base cloud tag. For example,
        /// 0x9000101A &amp; 0xFFFF0FFF = 0x9000001A, which counts as cloud, while
        /// IO_REPARSE_TAG_DEDUP 0x80000013 stays 0x80000013 and does not.
        /// </summary>
        public static bool IsCloudReparseTag(uint tag)
        {
            return (tag & IO_REPARSE_TAG_CLOUD_MASK) == IO_REPARSE_TAG_CLOUD;
        }
        
        /// <summary>
        /// Domain string placed on every FError this class creates.
        /// </summary>
        public static string GetErrorDomain() {
            return "ReparsePointErrorDomain";
        }
        
        /// <summary>
        /// Must run straight after CreateFile fails, before any other call can overwrite the
        /// thread's last Win32 error. It raises a Win32Exception carrying that code, or an
        /// IOException naming the path when the code is 0; the calling method's catch turns either
        /// into an FError with code -1.
        /// </summary>
        private static void ThrowForInvalidHandle(string winPath) {
            int err = Marshal.GetLastWin32Error();
            if (err != 0) {
                throw new Win32Exception(err);
            }
            throw new System.IO.IOException("CreateFile returned an invalid handle (no Win32 error code) for " + winPath);
        }

        /// <summary>
        /// Same pattern as ThrowForInvalidHandle, but for a failed DeviceIoControl; fsctlName
        /// appears only in the message of the zero-code IOException.
        /// </summary>
        private static void ThrowForFailedFsctl(string fsctlName, string winPath) {
            int err = Marshal.GetLastWin32Error();
            if (err != 0) {
                throw new Win32Exception(err);
            }
            throw new System.IO.IOException(fsctlName + " failed (no Win32 error code) for " + winPath);
        }

        /// <summary>
        /// Returns only the reparse tag. It converts the path (returning false with whatever error
        /// GetWindowsPath set if that yields null), opens the entry itself, requests its reparse
        /// data, and reads the tag from the first 4 bytes. An entry without a reparse point makes
        /// the control call fail, which surfaces as false plus an FError; outReparseTag is 0 on
        /// every false return.
        /// </summary>
        public static bool ReadReparseTag(string path, out uint outReparseTag, ref FError error) {
            outReparseTag = 0;
            string winPath = Strings.GetWindowsPath(path, ref error);
            if (winPath == null) {
                return false;
            }
            // Allocated before the try so the finally always has a valid block to free, including
            // after the return inside the using block.
            IntPtr outBuffer = Marshal.AllocHGlobal(MAX_REPARSE_BUFFER_SIZE);
            try {
                
                // Get the path as long path
                winPath = Strings.GetLongPathPrefixed(winPath);

                // Desired access 0 requests no read or write rights; the code relies on the GET
                // control working through such a handle, and FileShare.Read lets other readers
                // keep the entry open.
                using(SafeFileHandle handle = CreateFile(
                    winPath,
                    0,
                    FileShare.Read, IntPtr.Zero,
                    FileMode.Open,
                    FILE_FLAG_OPEN_REPARSE_POINT | FILE_FLAG_BACKUP_SEMANTICS,
                    IntPtr.Zero)) {

                    if (handle.IsInvalid) {
                        ThrowForInvalidHandle(winPath);
                    }
            
                    int bytesReturned;
                    // The whole 16 KB block is offered as output; bytesReturned is only logged.
                    bool ok = DeviceIoControl(handle.DangerousGetHandle(),
                                 FSCTL_GET_REPARSE_POINT,
                                 IntPtr.Zero, 0, outBuffer, MAX_REPARSE_BUFFER_SIZE, out bytesReturned, IntPtr.Zero);
                    if (!ok) {
                        ThrowForFailedFsctl("FSCTL_GET_REPARSE_POINT", winPath);
                    }
                
                    // Copies the 8-byte header plus 16368 data bytes out of the block. ReparseTag
                    // is valid for any tag type because every layout starts with it.
                    REPARSE_DATA_BUFFER reparseBuffer = (REPARSE_DATA_BUFFER) Marshal.PtrToStructure(outBuffer, typeof(REPARSE_DATA_BUFFER));
                    log.Debug(winPath + " ReparseTag is 0x" + reparseBuffer.ReparseTag.ToString("X8") + "; " + bytesReturned + " byte(s)");
                    outReparseTag = reparseBuffer.ReparseTag;                
                    return true;
                }

            }
            catch(Exception e) {
                // Any exception, including a Win32Exception from the helpers, becomes an FError
                // with code -1. Its message carries the path (long-prefixed if the failure came
                // after that step) and the exception text.
                error = new FError(GetErrorDomain(), -1, "Error reading reparse point " + winPath + ": " + e.Message);
                return false;
            }
            finally {
                Marshal.FreeHGlobal(outBuffer);
            }
        }
    
        /// <summary>
        /// Like ReadReparseTag, but also returns the tag-specific bytes after the 8-byte header,
        /// exactly ReparseDataLength of them; null signals failure with error set. The array
        /// together with outReparseTag is the input Create expects for recreating the same reparse
        /// point.
        /// </summary>
        public static byte[] Read(string path, out uint outReparseTag, ref FError error) {
            byte[] ret = null;
            outReparseTag = 0;
            string winPath = Strings.GetWindowsPath(path, ref error);
            if (winPath == null) {
                return null;
            }
            IntPtr outBuffer = Marshal.AllocHGlobal(MAX_REPARSE_BUFFER_SIZE);
            try {
                
                // Get the path as long path
                winPath = Strings.GetLongPathPrefixed(winPath);

                using(SafeFileHandle handle = CreateFile(
                    winPath,
                    0,
                    FileShare.Read, IntPtr.Zero,
                    FileMode.Open,
                    FILE_FLAG_OPEN_REPARSE_POINT | FILE_FLAG_BACKUP_SEMANTICS,
                    IntPtr.Zero)) {

                    if (handle.IsInvalid) {
                        ThrowForInvalidHandle(winPath);
                    }
            
                    int bytesReturned;
                    bool ok = DeviceIoControl(handle.DangerousGetHandle(),
                        FSCTL_GET_REPARSE_POINT,
                        IntPtr.Zero, 0, outBuffer, MAX_REPARSE_BUFFER_SIZE, out bytesReturned, IntPtr.Zero);
                    if (!ok) {
                        ThrowForFailedFsctl("FSCTL_GET_REPARSE_POINT", winPath);
                    }
                
                    REPARSE_DATA_BUFFER reparseBuffer = (REPARSE_DATA_BUFFER) Marshal.PtrToStructure(outBuffer, typeof(REPARSE_DATA_BUFFER));
                    log.Debug(winPath + " ReparseTag is 0x" + reparseBuffer.ReparseTag.ToString("X8") + "; " + bytesReturned + " byte(s)");
                    // ReparseDataLength bounds the copy: a reparse point reporting 40 data bytes
                    // yields a 40-byte array copied from DataBuffer[0] onward.
                    ushort reparseDataLength = reparseBuffer.ReparseDataLength;
                    ret = new byte[reparseDataLength];
                    Array.Copy(reparseBuffer.DataBuffer, 0, ret, 0, reparseDataLength);
                    outReparseTag = reparseBuffer.ReparseTag;
                    return ret;
                }

            }
            catch(Exception e) {
                error = new FError(GetErrorDomain(), -1, "Error reading reparse point " + winPath + ": " + e.Message);
                return null;
            }
            finally {
                Marshal.FreeHGlobal(outBuffer);
            }
        }
    
        /// <summary>
        /// Turns thePath into a directory symbolic link to theWindowsFinalPath. The link is a
        /// directory because the entry is made with Directory.CreateDirectory before its reparse
        /// data is set. Its substitute and print names are both the target string exactly as given.
        /// Returns true on success; on false, error holds either the Win32 code or -1.
        /// </summary>
        public static bool CreateSymlink(string thePath, string theWindowsFinalPath, bool theSymlinkIsRelative, ref FError error) {
            string winPath = Strings.GetWindowsPath(thePath, ref error);
            if (winPath == null) {
                return false;
            }
            try {
                // Created before opening because the CreateFile below uses FileMode.Open and fails
                // on a missing path.
                Directory.CreateDirectory(winPath);
                string fullWinPath = Path.GetFullPath(winPath);
            
                using(SafeFileHandle handle = CreateFile(
                    fullWinPath,
                    FileAccess.ReadWrite,
                    FileShare.ReadWrite, IntPtr.Zero,
                    FileMode.Open,
                    FILE_FLAG_OPEN_REPARSE_POINT | FILE_FLAG_BACKUP_SEMANTICS,
                    IntPtr.Zero)) {
                    // Here the failure is reported directly rather than thrown. The FError first
                    // gets code -1, then is replaced with the Win32 code and its system message
                    // when GetLastWin32Error is non-zero.
                    if (handle.IsInvalid) {
                        error = new FError(GetErrorDomain(), -1, "Error creating reparse point handle " + fullWinPath);
                        int lastWin32Error = Marshal.GetLastWin32Error();
                        if (lastWin32Error != 0) {
                            string msg = (new Win32Exception(lastWin32Error)).Message;
                            error = new FError(GetErrorDomain(), lastWin32Error, "Error creating reparse point handle " + fullWinPath + ": " + msg + " (error code " + lastWin32Error + ")");
                        }
                        return false;
                    }
                
                    IntPtr pData = IntPtr.Zero;
                    try {
                        log.Debug("creating symlink reparse point " + winPath + " with target " + theWindowsFinalPath);
                        
                        // UTF-16LE bytes with no terminator; a target of C:\x (4 characters) gives
                        // 8 bytes.
                        byte[] data = System.Text.Encoding.Unicode.GetBytes(theWindowsFinalPath);

                        SYMLINK_REPARSE_DATA_BUFFER reparseBuffer = new SYMLINK_REPARSE_DATA_BUFFER();
                        reparseBuffer.ReparseTag = IO_REPARSE_TAG_SYMLINK;
                        // Covers 12 bytes of name fields and Flags, then the substitute name, a
                        // 2-byte null, the print name and another 2-byte null. For an 8-byte
                        // target: 12 + 8 + 2 + 8 + 2 = 32.
                        reparseBuffer.ReparseDataLength = (ushort) (12 + data.Length + 2 + data.Length + 2);
                        reparseBuffer.Reserved = 0;
                        reparseBuffer.SubstituteNameOffset = 0;
                        reparseBuffer.SubstituteNameLength = (ushort) data.Length;
                        // The print name starts after the substitute name and its 2-byte null, so
                        // for 8-byte names it sits at offset 10 of PathBuffer.
                        reparseBuffer.PrintNameOffset = (ushort) (data.Length + 2);
                        reparseBuffer.PrintNameLength = (ushort) data.Length;
                        
                        if (theSymlinkIsRelative) {
                            reparseBuffer.Flags = SYMLINK_FLAG_RELATIVE;
                        }
                        else {
                            reparseBuffer.Flags = 0;
                        }
                        
                        // A freshly zeroed array: the bytes the two copies leave untouched become
                        // the 2-byte null terminators counted in ReparseDataLength.
                        reparseBuffer.PathBuffer = new byte[MAX_REPARSE_BUFFER_SIZE - 0xc];
                        Array.Copy(data, 0, reparseBuffer.PathBuffer, 0, data.Length);
                        // Second copy of the same name, placed at PrintNameOffset, which is
                        // data.Length + 2.
                        Array.Copy(data, 0, reparseBuffer.PathBuffer, data.Length + 2, data.Length);
                        
                        // pData stays IntPtr.Zero until this allocation succeeds, so the finally
                        // frees only memory that was actually allocated.
                        pData = Marshal.AllocHGlobal(Marshal.SizeOf(reparseBuffer));
                        Marshal.StructureToPtr(reparseBuffer, pData, false);

                        // The input size is the 8-byte header plus ReparseDataLength, e.g. 8 + 32
                        // = 40 bytes, not the full marshaled struct; SET reads only that many
                        // bytes.
                        int reparseDataBufferSize = 8 + reparseBuffer.ReparseDataLength;
                        
                        int bytesReturned;
                        bool ok = DeviceIoControl(handle.DangerousGetHandle(),
                         FSCTL_SET_REPARSE_POINT,
                         pData, reparseDataBufferSize,
                         IntPtr.Zero, 0,
                         out bytesReturned,
                         IntPtr.Zero);
                        // Unlike the read path, a SET failure is not thrown; its Win32 code goes
                        // straight into the FError.
                        if (!ok) {
                            int lastWin32Error = Marshal.GetLastWin32Error();
                            string msg = (new Win32Exception(lastWin32Error)).Message;
                            error = new FError(GetErrorDomain(), lastWin32Error, "Error creating reparse point " + winPath + ": " + msg + " (error code " + lastWin32Error + ")");
                            return false;
                        }
                        
                        log.Debug("created symlink reparse point " + fullWinPath);
                    }
                    finally {
                        if (pData != IntPtr.Zero) {
                            Marshal.FreeHGlobal(pData);
                        }
                    }
                }
            }
            catch(Exception e) {
                error = new FError(GetErrorDomain(), -1, "Error creating reparse point " + winPath + ": " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same flow as CreateSymlink, but writes an IO_REPARSE_TAG_MOUNT_POINT buffer, so thePath
        /// becomes a directory that redirects to theWindowsFinalPath. The target is first made
        /// absolute with Path.GetFullPath, and that absolute string is used for both names.
        /// </summary>
        public static bool CreateMountPoint(string thePath, string theWindowsFinalPath, ref FError error) {
            string winPath = Strings.GetWindowsPath(thePath, ref error);
            if (winPath == null) {
                return false;
            }
            try {

                Directory.CreateDirectory(winPath);
                string fullWinPath = Path.GetFullPath(winPath);
            
                using(SafeFileHandle handle = CreateFile(
                    fullWinPath,
                    FileAccess.ReadWrite,
                    FileShare.ReadWrite, IntPtr.Zero,
                    FileMode.Open,
                    FILE_FLAG_OPEN_REPARSE_POINT | FILE_FLAG_BACKUP_SEMANTICS,
                    IntPtr.Zero)) {
                    if (handle.IsInvalid) {
                        error = new FError(GetErrorDomain(), -1, "Error creating reparse point handle " + fullWinPath);
                        int lastWin32Error = Marshal.GetLastWin32Error();
                        if (lastWin32Error != 0) {
                            string msg = (new Win32Exception(lastWin32Error)).Message;
                            error = new FError(GetErrorDomain(), lastWin32Error, "Error creating reparse point handle " + fullWinPath + ": " + msg + " (error code " + lastWin32Error + ")");
                        }
                        return false;
                    }
                
                    // Resolved only after the handle opens; a relative target is expanded against
                    // the process's current directory.
                    string fullWinFinalPath = Path.GetFullPath(theWindowsFinalPath);
                    
                    IntPtr pData = IntPtr.Zero;
                    try {
                        log.Debug("creating mount-point reparse point " + winPath + " with target " + fullWinFinalPath);
                        
                        byte[] data = System.Text.Encoding.Unicode.GetBytes(fullWinFinalPath);

                        MOUNT_POINT_REPARSE_DATA_BUFFER reparseBuffer = new MOUNT_POINT_REPARSE_DATA_BUFFER();
                        reparseBuffer.ReparseTag = IO_REPARSE_TAG_MOUNT_POINT;

                        // Memory Layout of the ReparseBuffer
                        // ReparseTag - 4 bytes
                        // ReparserDataLength - 2 bytes
                        // Reserved - 2 bytes
                        // ReparseBuffer (Variable Size)
                        // ReparseTag specific portion
                        //      SUBSTITUTENAME - SubstituteNameLength bytes
                        //      Null - 2 bytes
                        //      PRINTNAME - PrintNameLength bytes
                        //      Null - 2 bytes

                        reparseBuffer.ReparseDataLength = (ushort) (8 + data.Length + 2 + data.Length + 2);
                        reparseBuffer.Reserved = 0;
                        // For an 8-byte target the length set above is 8 + 8 + 2 + 8 + 2 = 28: the
                        // four 2-byte name fields, then both names, each followed by a 2-byte
                        // null. There is no Flags field here, hence 8 where the symlink uses 12.
                        reparseBuffer.SubstituteNameOffset = 0;
                        reparseBuffer.SubstituteNameLength = (ushort) data.Length;
                        reparseBuffer.PrintNameOffset = (ushort) (data.Length + 2);
                        reparseBuffer.PrintNameLength = (ushort) data.Length;
                        
                        // Zero-filled, so the gaps after each name copy serve as the null
                        // terminators.
                        reparseBuffer.PathBuffer = new byte[MAX_REPARSE_BUFFER_SIZE - 0xc];
                        Array.Copy(data, 0, reparseBuffer.PathBuffer, 0, data.Length);
                        Array.Copy(data, 0, reparseBuffer.PathBuffer, data.Length + 2, data.Length);
                        
                        pData = Marshal.AllocHGlobal(Marshal.SizeOf(reparseBuffer));
                        Marshal.StructureToPtr(reparseBuffer, pData, false);

                        // The 8-byte header plus ReparseDataLength, e.g. 8 + 28 = 36 bytes for an
                        // 8-byte target.
                        int reparseDataBufferSize = 8 + reparseBuffer.ReparseDataLength;
                        
                        int bytesReturned;
                        bool ok = DeviceIoControl(handle.DangerousGetHandle(),
                            FSCTL_SET_REPARSE_POINT,
                            pData, reparseDataBufferSize,
                            IntPtr.Zero, 0,
                            out bytesReturned,
                            IntPtr.Zero);
                        if (!ok) {
                            int lastWin32Error = Marshal.GetLastWin32Error();
                            string msg = (new Win32Exception(lastWin32Error)).Message;
                            error = new FError(GetErrorDomain(), lastWin32Error, "Error creating reparse point " + winPath + ": " + msg + " (error code " + lastWin32Error + ")");
                            return false;
                        }
                        
                        log.Debug("created mount-point reparse point " + fullWinPath);
                    }
                    finally {
                        if (pData != IntPtr.Zero) {
                            Marshal.FreeHGlobal(pData);
                        }
                    }
                }
            }
            catch(Exception e) {
                error = new FError(GetErrorDomain(), -1, "Error creating reparse point " + winPath + ": " + e.Message);
                return false;
            }
            return true;
        }
        
        // Use this for cloud storage reparse points.
        public static bool Create(string thePath, uint theReparseTag, bool theIsDirectory, byte[] theData, ref FError error) {
            // Writes any tag with caller-supplied tag-specific bytes in the same shape Read
            // returns, so a reparse point captured with Read can be recreated. A tag of 0 is
            // refused before any path or file work.
            if (theReparseTag == 0) {
                error = new FError(GetErrorDomain(), -1, "invalid reparse tag: " + theReparseTag);
                return false;
            }
            string winPath = Strings.GetWindowsPath(thePath, ref error);
            if (winPath == null) {
                return false;
            }
            try {
                string fullWinPath = Path.GetFullPath(winPath);
                
                // Mimics Arq5's behavior. For cloud files, the directory must exist in the restore dir (but not contain the Online-Only file).
                if (theIsDirectory) {
                    // A directory entry is created here because CreateFile alone would make a
                    // file. For a file entry, OpenOrCreate below creates an empty file if none
                    // exists.
                    Directory.CreateDirectory(fullWinPath);
                }
            
                // Uses OpenOrCreate, unlike the other two create methods, so a missing file is
                // made on the spot; an existing file or directory is opened and its reparse data
                // set in place.
                using(SafeFileHandle handle = CreateFile(
                    fullWinPath,
                    FileAccess.ReadWrite,
                    FileShare.ReadWrite, IntPtr.Zero,
                    FileMode.OpenOrCreate,
                    FILE_FLAG_OPEN_REPARSE_POINT | FILE_FLAG_BACKUP_SEMANTICS,
                    IntPtr.Zero)) {
                    if (handle.IsInvalid) {
                        error = new FError(GetErrorDomain(), -1, "Error creating reparse point handle " + fullWinPath);
                        int lastWin32Error = Marshal.GetLastWin32Error();
                        if (lastWin32Error != 0) {
                            string msg = (new Win32Exception(lastWin32Error)).Message;
                            error = new FError(GetErrorDomain(), lastWin32Error, "Error creating reparse point handle " + fullWinPath + ": " + msg + " (error code " + lastWin32Error + ")");
                        }
                        return false;
                    }
                    
                    IntPtr pData = IntPtr.Zero;
                    try {
                        
                        log.Debug("creating reparse point " + winPath + "; reparse tag = 0x" + theReparseTag.ToString("X8"));
                
                        REPARSE_DATA_BUFFER reparseBuffer = new REPARSE_DATA_BUFFER();
                        reparseBuffer.ReparseTag = theReparseTag;
                        // theData is the whole tag-specific part, so its length becomes
                        // ReparseDataLength. A null theData throws here, and the outer catch
                        // reports it with code -1.
                        reparseBuffer.ReparseDataLength = (ushort) theData.Length;
                        reparseBuffer.Reserved = 0;
                        // Only the first theData.Length bytes of this zeroed array are sent,
                        // because the SET size below counts just those.
                        reparseBuffer.DataBuffer = new byte[MAX_REPARSE_BUFFER_SIZE - 0xc];
                        Array.Copy(theData, 0, reparseBuffer.DataBuffer, 0, theData.Length);
                        
                        pData = Marshal.AllocHGlobal(Marshal.SizeOf(reparseBuffer));
                        Marshal.StructureToPtr(reparseBuffer, pData, false);

                        // For 100 data bytes this is 108: the header plus the payload.
                        int reparseDataBufferSize = 8 + reparseBuffer.ReparseDataLength;
                        
                        int bytesReturned;
                        bool ok = DeviceIoControl(handle.DangerousGetHandle(),
                         FSCTL_SET_REPARSE_POINT,
                         pData, reparseDataBufferSize,
                         IntPtr.Zero, 0,
                         out bytesReturned,
                         IntPtr.Zero);
                        if (!ok) {
                            int lastWin32Error = Marshal.GetLastWin32Error();
                            string msg = (new Win32Exception(lastWin32Error)).Message;
                            error = new FError(GetErrorDomain(), lastWin32Error, "Error creating reparse point " + winPath + ": " + msg + " (error code " + lastWin32Error + ")");
                            return false;
                        }
                        
                        log.Debug("created reparse point " + fullWinPath);
                    }
                    finally {
                        if (pData != IntPtr.Zero) {
                            Marshal.FreeHGlobal(pData);
                        }
                    }
                }
            }
            catch(Exception e) {
                error = new FError(GetErrorDomain(), -1, "Error creating reparse point " + winPath + ": " + e.Message);
                return false;
            }
            return true;
        }
    }
}
