using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using log4net;

namespace Selrinor
{
    /// <summary>
    /// Scripts are run as SYSTEM, so a script only runs after this check confirms that:
    ///
    ///   - the path is a full path on a local NTFS or ReFS volume (no \\server\share\...),
    ///   - it names an existing file with an extension,
    ///   - arguments, if any, are only given to .bat or .cmd files and contain no characters
    ///     cmd.exe would interpret,
    ///   - it, and every folder from its own folder up to its drive's root, is not a link and
    ///     is owned by an administrative account — SYSTEM, Administrators, TrustedInstaller, or
    ///     a member of the Administrators group,
    ///   - none of them has an allow entry granting a non-administrative account rights to
    ///     modify, delete or replace it, or to change its security.
    ///
    /// Inherit-only ACEs are skipped: they describe what children of a folder get, not the
    /// folder itself.
    /// </summary>
    public static class ScriptPermissions
    {
        /// <summary>
        /// Access masks and NetUserGetLocalGroups values are kept as int to match the
        /// FileSystemRights and P/Invoke signatures; unchecked lets the high-bit generic flags fit.
        /// </summary>
        private const int GENERIC_ALL = unchecked ((int)0x10000000);
        private const int GENERIC_WRITE = unchecked ((int)0x40000000);
        private const int FILE_WRITE_RIGHTS = 1343029526; // WRITE_ATTRIBUTES | WRITE_EA | WRITE_DATA | APPEND_DATA |
                                                          // DELETE | WRITE_DAC | WRITE_OWNER | GENERIC_WRITE | GENERIC_ALL
        private const int FOLDER_REPLACE_RIGHTS = 1343029312; // DELETE_CHILD | DELETE |
                                                              // WRITE_DAC | WRITE_OWNER | GENERIC_WRITE | GENERIC_ALL
        // Checked in addition on the script's own folder.
        private const int PARENT_EXTRA_RIGHTS = 6; // ADD_FILE | ADD_SUBDIRECTORY
        private const int LG_INCLUDE_INDIRECT = 1;
        private const int MAX_PREFERRED_LENGTH = -1;

        /// <summary>
        /// The folder recommended for keeping scripts in.
        /// </summary>
        public static readonly string RecommendedScriptsFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                         "Arq Scripts");

        private static readonly SecurityIdentifier SystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        private static readonly SecurityIdentifier AdministratorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        private static readonly SecurityIdentifier TrustedInstallerSid =
            new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"); // NT SERVICE\TrustedInstaller
        private static readonly SecurityIdentifier CreatorOwnerSid = new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null);
        private static readonly SecurityIdentifier CreatorGroupSid = new SecurityIdentifier(WellKnownSidType.CreatorGroupSid, null);
        private static readonly SecurityIdentifier OwnerRightsSid = new SecurityIdentifier("S-1-3-4"); // OWNER RIGHTS
        // Only letters, digits, spaces and common punctuation (-, ., _, :, \, /, =, ,, +, @)
        // are allowed in script arguments; anything else belongs in the batch file itself.
        private static readonly Regex SafeBatchArgs = new Regex(@"^[A-Za-z0-9 _\-.:\\/=,+@]*$");

        private static readonly ILog log = LogManager.GetLogger(
            MethodBase.GetCurrentMethod().DeclaringType);

        // Passing null as the server name queries the local machine
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetUserGetLocalGroups(
            [MarshalAs(UnmanagedType.LPWStr)] string servername,
            [MarshalAs(UnmanagedType.LPWStr)] string username, int level, int flags,
            out IntPtr bufptr, int prefmaxlen, out int entriesread, out int totalentries);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// Whether the script at <paramref name="theScriptPath"/> may be run with the arguments in
        /// <paramref name="theArgs"/>: if not, <paramref name="error"/> says why.
        /// <paramref name="outCheckedPath"/> is the full path of a script that passed all checks.
        /// </summary>
        public static bool CheckScript(string theScriptPath, string theArgs, string theErrorDomain,
                                       out string outCheckedPath, ref FError error)
        {
            outCheckedPath = null;

            string aProblem = null;
            string aFullPath = null;
            try
            {
                // Any exception while checking, such as a file vanishing or an ACL read failing,
                // counts as a failed check rather than letting the script run.
                aProblem = Check(theScriptPath, theArgs, out aFullPath);
            }
            catch (Exception exception)
            {
                log.Debug(exception.ToString());
                aProblem = "couldn't check its permissions (" + exception.Message + ")";
            }

            if (aProblem == null)
            {
                outCheckedPath = aFullPath;
                return true;
            }

            // The full path is reported when resolution got that far, otherwise the path as given.
            string aCheckedPath = aFullPath ?? theScriptPath;
            log.Error("not running script " + aCheckedPath + ": " + aProblem);
            error = new FError(theErrorDomain, -1,
                "Not running script " + aCheckedPath + ": " + aProblem + ". " + Program.Name +
                " runs scripts as SYSTEM, so only Administrators may be able to change the" +
                " script or any folder above it. Move it to a folder only Administrators can" +
                " write to, such as " + RecommendedScriptsFolder +
                ", or remove other users' write access.");
            return false;
        }

        /// <returns>
        /// Null if the script, every folder above it and its arguments pass all of the checks
        /// described on the class, otherwise a description of the first one that doesn't.
        /// </returns>
        private static string Check(string theScriptPath, string theArgs, out string outFullPath)
        {
            outFullPath = null;

            if (string.IsNullOrWhiteSpace(theScriptPath)) return "no script path";
            // Both slash forms are rejected because Windows treats // like \\ as a UNC prefix.
            if (theScriptPath.StartsWith(@"\\") || theScriptPath.StartsWith(@"//")) return "scripts on network shares aren't allowed";
            // Requiring a drive letter before GetFullPath keeps relative paths from being resolved
            // against the agent's current directory.
            if (!Regex.IsMatch(theScriptPath, @"^[A-Za-z]:[\\/]")) return @"the path must be a full local path such as C:\...\script.bat";

            string aFullPath = Path.GetFullPath(theScriptPath);
            outFullPath = aFullPath;
            // Checked again on the resolved path, since GetFullPath normalises separators and .
            // and .. segments.
            if (!Regex.IsMatch(aFullPath, @"^[A-Za-z]:\\")) return @"the path must be a full local path such as C:\...\script.bat";
            if (String.IsNullOrEmpty(Path.GetExtension(aFullPath))) return "the file name has no extension (such as .bat, .cmd or .exe)";
            if (Directory.Exists(aFullPath)) return "it is a folder, not a file";
            if (!File.Exists(aFullPath)) return "it does not exist";

            string anArgsProblem = CheckArgs(aFullPath, theArgs);
            if (anArgsProblem != null) return anArgsProblem;

            // DriveFormat of the root is read; FAT and other formats have no ACLs, so the owner
            // and rule checks below would prove nothing.
            string aFileSystem = new DriveInfo(Path.GetPathRoot(aFullPath)).DriveFormat;
            if (!aFileSystem.Equals("NTFS", StringComparison.OrdinalIgnoreCase) &&
                !aFileSystem.Equals("ReFS", StringComparison.OrdinalIgnoreCase))
                return "it is on a " + aFileSystem + " volume, which has no permissions";

            // The file itself is checked before its folders; the first problem found is the one
            // reported.
            string aProblem = CheckItem(aFullPath, false, FILE_WRITE_RIGHTS);
            if (aProblem != null) return aProblem;

            DirectoryInfo aParent = Directory.GetParent(aFullPath);
            bool aFirstParent = true;
            // Walks up to the drive root, whose Parent is null. The script's own folder also
            // forbids adding files or subfolders, because someone who can drop a file there could
            // place something beside the script.
            while (aParent != null)
            {
                int aRights = aFirstParent ?
                    (FOLDER_REPLACE_RIGHTS | PARENT_EXTRA_RIGHTS) :
                    FOLDER_REPLACE_RIGHTS;
                aProblem = CheckItem(aParent.FullName, true, aRights);
                if (aProblem != null) return aProblem;

                aParent = aParent.Parent;
                aFirstParent = false;
            }

            return null;
        }

        /// <returns>
        /// Null if <paramref name="theArgs"/> can only get through cmd.exe to the
        /// <paramref name="theFullPath"/> file as their literal text, otherwise a description
        /// of why they can't.
        /// </returns>
        private static string CheckArgs(string theFullPath, string theArgs)
        {
            // Null, empty or whitespace-only arguments are always allowed, whatever the file type.
            if (string.IsNullOrWhiteSpace(theArgs)) return null;

            string anExtension = Path.GetExtension(theFullPath).ToLowerInvariant();
            if (!anExtension.Equals(".bat") && !anExtension.Equals(".cmd"))
                return "script arguments are only allowed for .bat and .cmd files, because" +
                    " arguments let anyone who can edit the backup plan make a program run" +
                    " any command as SYSTEM. Put the command and its arguments in a .bat or" +
                    " .cmd file and choose that file as the script";
            // An empty string also matches, because of the * quantifier.
            if (!SafeBatchArgs.IsMatch(theArgs))
                return "the script arguments contain characters that cmd.exe would interpret" +
                    " (only letters, digits, spaces and _ - . : \\ / = , + @ are allowed)." +
                    " Put the arguments inside the .bat or .cmd file instead";
            return null;
        }

        /// <returns>Null if only administrators control the item, otherwise a description of the problem.</returns>
        private static string CheckItem(string thePath, bool theIsDirectory, int theForbiddenRights)
        {
            string aWhat = (theIsDirectory ? "folder " : "") + thePath;

            // Links are rejected before the ACL is read, since the checks would otherwise apply to
            // the link target while the link itself stayed replaceable.
            if ((File.GetAttributes(thePath) & FileAttributes.ReparsePoint) != 0)
                return aWhat + " is a link (symbolic link, junction or mount point)";

            // Only the owner and DACL sections are read
            FileSystemSecurity aSecurity = theIsDirectory ?
                (FileSystemSecurity)Directory.GetAccessControl(thePath,
                    (AccessControlSections.Access | AccessControlSections.Owner)) :
                File.GetAccessControl(thePath,
                    (AccessControlSections.Access | AccessControlSections.Owner));

            SecurityIdentifier anOwner = aSecurity.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            // A missing owner, or one that can't be read as a SID, fails the check. The owner can
            // always rewrite the DACL, so it has to be administrative.
            if (anOwner == null || !IsAdministrative(anOwner))
                return aWhat + " is owned by " + DisplayName(anOwner) + ", who is not an administrator";

            foreach (FileSystemAccessRule anAccessRule in aSecurity.GetAccessRules(true, true, // explicit, inherited
                                                              typeof(SecurityIdentifier)))
            {
                // Deny entries are not subtracted; any allow entry that grants a forbidden right
                // to a non-administrator fails the check, even if a deny entry would block it.
                if (anAccessRule.AccessControlType != AccessControlType.Allow) continue;
                if ((anAccessRule.PropagationFlags & PropagationFlags.InheritOnly) != 0) continue; // see the class description

                SecurityIdentifier anAccountSid = anAccessRule.IdentityReference as SecurityIdentifier;
                // Rules whose identity isn't a SID are skipped; the rules were asked for as
                // SecurityIdentifier.
                if (anAccountSid == null) continue;

                // These placeholder SIDs stand for whoever owns or created the item, and the owner
                // has already been required to be administrative.
                if (anAccountSid.Equals(CreatorOwnerSid) || anAccountSid.Equals(CreatorGroupSid) ||
                    anAccountSid.Equals(OwnerRightsSid)) continue;

                // A rule counts only if it shares at least one bit with the forbidden mask for
                // this item.
                if ((((FileSystemRights)anAccessRule.FileSystemRights) & (FileSystemRights)theForbiddenRights) == 0) continue;

                if (!IsAdministrative(anAccountSid))
                    return DisplayName(anAccountSid) + " can modify " + aWhat;
            }

            return null;
        }

        /// <summary>
        /// Used only in messages. It falls back to the raw SID string when translation fails, and
        /// shows "unknown" for null.
        /// </summary>
        private static string DisplayName(SecurityIdentifier theSid)
        {
            if (theSid == null) return "unknown";
            try
            {
                return theSid.Translate(typeof(NTAccount)).Value;
            }
            catch (Exception)
            {
                return theSid.Value;
            }
        }

        private static bool IsAdministrative(SecurityIdentifier theSid)
        {
            if (theSid.Equals(SystemSid) || theSid.Equals(AdministratorsSid) ||
                theSid.Equals(TrustedInstallerSid))
                return true;

            // Other than the above, only accounts that are members of the Administrators
            // group count; well-known group SIDs such as Everyone or Users don't.
            if (!theSid.IsAccountSid()) return false;

            return UserIsInAdministrators(theSid);
        }

        private static bool UserIsInAdministrators(SecurityIdentifier theSid)
        {
            string aName, anAdminsName;
            try
            {
                aName = theSid.Translate(typeof(NTAccount)).Value;
                anAdminsName = AdministratorsSid.Translate(typeof(NTAccount)).Value;
            }
            catch (Exception exception)
            {
                log.Debug("failed to translate SID " + theSid + ": " + exception.Message);
                // A failed lookup means the account is not counted as an administrator, which
                // makes the item fail the check.
                return false; // a name lookup failure answers nothing; treating it as privileged could grant writes
            }

            // NetUserGetLocalGroups returns bare group names, so any domain or machine prefix is
            // removed from the translated Administrators name, whose exact form depends on the
            // system language.
            int aSlash = anAdminsName.LastIndexOf('\\');
            if (aSlash >= 0) anAdminsName = anAdminsName.Substring(aSlash + 1);

            IntPtr aBuffer = IntPtr.Zero;
            try
            {
                int aTotalRead, aTotalCount;
                // LG_INCLUDE_INDIRECT also counts membership through nested groups.
                // MAX_PREFERRED_LENGTH asks for every entry in one buffer, so reading entriesread
                // entries covers them all.
                int aResult = NetUserGetLocalGroups(null, aName, 0, LG_INCLUDE_INDIRECT,
                                                    out aBuffer, MAX_PREFERRED_LENGTH,
                                                    out aTotalRead, out aTotalCount);
                // Any nonzero result, such as an unknown user, counts as not an administrator.
                if (aResult != 0)
                {
                    log.Debug("NetUserGetLocalGroups(" + aName + ") returned " + aResult);
                    return false;
                }

                for (int i = 0; i < aTotalRead; i++)
                {
                    // At level 0 the buffer is an array of pointers to Unicode group names.
                    string aGroupName = Marshal.PtrToStringUni(Marshal.ReadIntPtr(aBuffer, i * IntPtr.Size));
                    if (aGroupName != null && aGroupName.Equals(anAdminsName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                return false;
            }
            finally
            {
                // The buffer is freed even on an early return, and only when the call allocated
                // one.
                if (aBuffer != IntPtr.Zero) NetApiBufferFree(aBuffer);
            }
        }
    }
}
