using log4net;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;


namespace Selrinor {
    public class SeBackupPrivilege {
        #region Private

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal const int INVALID_HANDLE_VALUE = -1;
        internal const int ERROR_INSUFFICIENT_BUFFER = 122;
        internal const int ERROR_NOT_ALL_ASSIGNED = 1300;
        internal const int SE_PRIVILEGE_ENABLED = 0x00000002;
        internal const int SE_PRIVILEGE_DISABLED = 0x00000000;
        internal const int TOKEN_QUERY = 0x00000008;
        internal const int TOKEN_ADJUST_PRIVILEGES = 32;
        internal const string SE_BACKUP_NAME = "SeBackupPrivilege";
        internal const string SE_RESTORE_NAME = "SeRestorePrivilege";

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr h);

        [DllImport("advapi32.dll", EntryPoint = "AdjustTokenPrivileges", ExactSpelling = true, SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges(
           IntPtr htok,
           bool disall,
           ref TokPriv1Luid newst,
           int len,
           IntPtr prev,
           IntPtr relen
        );

        [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", ExactSpelling = true, SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess", ExactSpelling = true, SetLastError = true)]
        internal static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValue", SetLastError = true)]
        internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        protected static extern bool LookupPrivilegeName(
           string lpSystemName,
           IntPtr lpLuid,
           StringBuilder lpName,
           ref int cchName
        );

        [DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)]
        private static extern bool GetTokenInformation(
            IntPtr TokenHandle,
            TOKEN_INFORMATION_CLASS TokenInformationClass,
            IntPtr TokenInformation,
            int TokenInformationLength,
            ref int ReturnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern Boolean ReadFile(IntPtr hFile, [Out] byte[] lpBuffer, uint nNumberOfBytesToRead,
                  out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern Boolean WriteFile(IntPtr hFile, Byte[] lpBuffer, UInt32 nNumberOfBytesToWrite,
        out UInt32 lpNumberOfBytesWritten, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern IntPtr CreateFile(String lpFileName, EFileAccess dwDesiredAccess,
            EFileShare dwShareMode, IntPtr lpSecurityAttributes, ECreationDisposition dwCreationDisposition,
            EFileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);

        private enum ECreationDisposition : uint {
            New = 1,
            CreateAlways = 2,
            OpenExisting = 3,
            OpenAlways = 4,
            TruncateExisting = 5
        }

        private enum EFileAttributes : uint {
            Readonly = 0x00000001,
            Hidden = 0x00000002,
            System = 0x00000004,
            Directory = 0x00000010,
            Archive = 0x00000020,
            Device = 0x00000040,
            Normal = 0x00000080,
            Temporary = 0x00000100,
            SparseFile = 0x00000200,
            ReparsePoint = 0x00000400,
            Compressed = 0x00000800,
            Offline = 0x00001000,
            NotContentIndexed = 0x00002000,
            Encrypted = 0x00004000,
            Write_Through = 0x80000000,
            Overlapped = 0x40000000,
            NoBuffering = 0x20000000,
            RandomAccess = 0x10000000,
            SequentialScan = 0x08000000,
            DeleteOnClose = 0x04000000,
            BackupSemantics = 0x02000000,
            PosixSemantics = 0x01000000,
            OpenReparsePoint = 0x00200000,
            OpenNoRecall = 0x00100000,
            FirstPipeInstance = 0x00080000
        }

        private enum EFileShare : uint {
            None = 0x00000000,
            Read = 0x00000001,
            Write = 0x00000002,
            Delete = 0x00000004,
        }

        private enum EFileAccess : uint {
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
            GenericExecute = 0x20000000,
            GenericAll = 0x10000000
        }

        protected enum TOKEN_INFORMATION_CLASS : int {
            TokenPrivileges = 3,
        }

        protected struct LUID_AND_ATTRIBUTES {
            public LUID Luid;
            public uint Attributes;
        }

        protected struct LUID {
            public uint LowPart;
            public int HighPart;
        }


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TokPriv1Luid {
            public int Count;
            public long Luid;
            public int Attr;
        }
        #endregion

        #region Public
        public static bool EnableSeBackupAndRestorePrivileges(ref FError error) {
            if (!ModifyPrivilege(SE_BACKUP_NAME, SE_PRIVILEGE_ENABLED, ref error)) {
                return false;
            }
            if (!ModifyPrivilege(SE_RESTORE_NAME, SE_PRIVILEGE_ENABLED, ref error)) {
                return false;
            }
            log.Debug("enabled SeBackupPrivilege and SeRestorePrivilege");
            return true;
        }

        public static bool DisableSeBackupAndRestorePrivileges(ref FError error) {
            if (!ModifyPrivilege(SE_BACKUP_NAME, SE_PRIVILEGE_DISABLED, ref error)) {
                return false;
            }
            if (!ModifyPrivilege(SE_RESTORE_NAME, SE_PRIVILEGE_DISABLED, ref error)) {
                return false;
            }
            log.Debug("disabled SeBackupPrivilege and SeRestorePrivilege");
            return true;
        }

        static string GetErrorDomain() {
            return "SeBackupPrivilegeErrorDomain";
        }

        static bool ModifyPrivilege(string thePrivilegeName, int thePrivilegeAttribute, ref FError error) {
            try {
                IntPtr pToken = System.IntPtr.Zero;
                if (!SeBackupPrivilege.OpenProcessToken(SeBackupPrivilege.GetCurrentProcess(), SeBackupPrivilege.TOKEN_ADJUST_PRIVILEGES | SeBackupPrivilege.TOKEN_QUERY, ref pToken)) {
                    throw new Exception("OpenProcessToken");
                }

                /*
                 * Prepare the TOKEN_PRIVILEGE to enable or disable the specified privilege
                 * type.
                 */
                TokPriv1Luid tp;
                tp.Count = 1;
                tp.Luid = 0;
                tp.Attr = thePrivilegeAttribute;

                /*
                 * Retrieve the LUID of the specified privilege type.
                 */
                if (!SeBackupPrivilege.LookupPrivilegeValue(null, thePrivilegeName, ref tp.Luid)) {
                    SeBackupPrivilege.CloseHandle(pToken);
                    int errCode = Marshal.GetLastWin32Error();
                    string errMessage = new Win32Exception(errCode).Message;
                    error = new FError(GetErrorDomain(), errCode, "LookupPrivilegeValue: " + errMessage);
                    return false;
                }

                /*
                 * Enable or disable the specified privilege type.
                 */
                if (!SeBackupPrivilege.AdjustTokenPrivileges(pToken, false, ref tp, 0, System.IntPtr.Zero, System.IntPtr.Zero)) {
                    SeBackupPrivilege.CloseHandle(pToken);
                    int errCode = Marshal.GetLastWin32Error();
                    string errMessage = new Win32Exception(errCode).Message;
                    error = new FError(GetErrorDomain(), errCode, "AdjustTokenPrivileges: " + errMessage);
                    return false;
                }

                int adjustErr = Marshal.GetLastWin32Error();
                if (thePrivilegeAttribute == SE_PRIVILEGE_ENABLED && adjustErr == ERROR_NOT_ALL_ASSIGNED) {
                    SeBackupPrivilege.CloseHandle(pToken);
                    string errMessage = new Win32Exception(adjustErr).Message;
                    error = new FError(GetErrorDomain(), adjustErr, "AdjustTokenPrivileges: " + errMessage);
                    return false;
                }

                /*
                 * Close the token handle once we are done with it.
                 */
                SeBackupPrivilege.CloseHandle(pToken);

            } catch (Exception ex) {
                log.Debug(ex.ToString());
                error = new FError(GetErrorDomain(), -1, "Error modifying privilege " + thePrivilegeName + ": " + ex.Message);
                return false;
            }
            return true;
        }

        public static bool? SeBackupAndRestorePrivilegesEnabled(ref FError error) {
            try {
                IntPtr pToken = System.IntPtr.Zero;

                TokPriv1Luid tp;
                tp.Count = 1;
                tp.Luid = 0;

                if (!SeBackupPrivilege.OpenProcessToken(SeBackupPrivilege.GetCurrentProcess(), SeBackupPrivilege.TOKEN_QUERY, ref pToken)) {
                    int errCode = Marshal.GetLastWin32Error();
                    string errMessage = new Win32Exception(errCode).Message;
                    error = new FError(GetErrorDomain(), errCode, "OpenProcessToken: " + errMessage);
                    return null;
                }

                if (!LookupPrivilegeValue(null, SE_BACKUP_NAME, ref tp.Luid)) {
                    CloseHandle(pToken);
                    int errCode = Marshal.GetLastWin32Error();
                    string errMessage = new Win32Exception(errCode).Message;
                    error = new FError(GetErrorDomain(), errCode, "LookupPrivilegeValue: " + errMessage);
                    return null;
                }

                int TokenInfLength = 0;
                if (!SeBackupPrivilege.GetTokenInformation(pToken, TOKEN_INFORMATION_CLASS.TokenPrivileges,
                    IntPtr.Zero, TokenInfLength, ref TokenInfLength)
                    && Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER) {
                    CloseHandle(pToken);
                    int errCode = Marshal.GetLastWin32Error();
                    string errMessage = new Win32Exception(errCode).Message;
                    error = new FError(GetErrorDomain(), errCode, "GetTokenInformation length: " + errMessage);
                    return null;
                }

                IntPtr TokenInformation = Marshal.AllocHGlobal(TokenInfLength);
                if (!SeBackupPrivilege.GetTokenInformation(pToken, TOKEN_INFORMATION_CLASS.TokenPrivileges,
                    TokenInformation, TokenInfLength, ref TokenInfLength)) {
                    CloseHandle(pToken);
                    int errCode = Marshal.GetLastWin32Error();
                    string errMessage = new Win32Exception(errCode).Message;
                    error = new FError(GetErrorDomain(), errCode, "GetTokenInformation: " + errMessage);
                    return null;
                }

                int PrivilegeCount = Marshal.ReadInt32(TokenInformation);
                int LUIDsize = Marshal.SizeOf(typeof(LUID_AND_ATTRIBUTES));

                bool enabled = false;

                for (int i = 0; i < PrivilegeCount; i++) {
                    LUID_AND_ATTRIBUTES luidAndAttributes = (LUID_AND_ATTRIBUTES)Marshal.PtrToStructure(
                        (TokenInformation + 4) + i * LUIDsize, typeof(LUID_AND_ATTRIBUTES)
                    );

                    long luidVal = ((long)luidAndAttributes.Luid.HighPart << 32) | luidAndAttributes.Luid.LowPart;
                    if (luidVal == tp.Luid && (luidAndAttributes.Attributes & (uint)SE_PRIVILEGE_ENABLED) != 0) {
                        enabled = true;
                        break;
                    }
                }

                Marshal.FreeHGlobal(TokenInformation);
                CloseHandle(pToken);

                log.Debug("SeBackupPrivilege is " + (enabled ? "enabled" : "disabled"));
                return enabled;
            } catch (Exception ex) {
                log.Debug(ex.ToString());
                error = new FError(GetErrorDomain(), -1, "Error checking for SeBackupPrivilege: " + ex.Message);
                return null;
            }
        }

        #endregion
    }
}
