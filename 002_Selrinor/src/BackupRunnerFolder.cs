/*
 * Wraps one folder of a backup plan so the rest of the backup can list, stat, read and filter its
 * items by paths relative to the folder root. New runs Init, which builds the live root path under
 * the volume mount point. Init then picks a UNC file system for mount points beginning with "//",
 * or a local one (with an optional VSS snapshot root) otherwise, and precompiles the ignore list
 * and exclude expressions. Each relative-path accessor maps its path to a concrete one through the
 * private RealLocalPathForRelativePath and hands it to that chosen file system.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Collections.Generic;
using System.Reflection;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using log4net.Config;

namespace Selrinor {
    public class BackupRunnerFolder {
        /// <summary>
        /// Returns null with error set when Init rejects the arguments; the private constructor
        /// leaves this as the only way to build an instance.
        /// </summary>
        public static BackupRunnerFolder New ( BackupFolderPlan theBackupFolderPlan, Volume theMountedVolume, string theVolumeName, string theRealMountPoint,
                                               string theRelativePath, VSSVolume theVSSVolume,
                                               BackupRecord theLatestBackupRecord, BackupRecord theLatestCompleteBackupRecord, ref FError error ) {
            return new BackupRunnerFolder().Init ( theBackupFolderPlan, theMountedVolume, theVolumeName, theRealMountPoint, theRelativePath,
                                                   theVSSVolume, theLatestBackupRecord, theLatestCompleteBackupRecord, ref error );
        }

        public string GetErrorDomain() {
            return "BackupRunnerFolderErrorDomain";
        }

        public string BlobStorageClass {
            get { return BackupFolderPlan.BlobStorageClass; }
        }

        public string BackupFolderUUID {
            get { return BackupFolderPlan.BackupFolderUUID; }
        }

        public BackupFolderPlan BackupFolderPlan { get; private set; }
        public List<BackupRecordError> BackupRecordErrors { get; private set; }
        public BackupRecord LatestBackupRecord { get; set; }
        public BackupRecord LatestCompleteBackupRecord { get; set; }
        public string RealLocalPath { get; private set; }
        public string WinRealLocalPath { get; private set; }
        public string VolumeName { get; private set; }
        public string RealMountPoint { get; private set; }
        public bool NoChangesSinceLastCompleteBackupRecord { get; set; }
        public BackupItem RootBackupItem { get; set; }

        public void AddBackupRecordError ( BackupRecordError theBRE ) {
            BackupRecordErrors.Add ( theBRE );
        }

        /// <summary>
        /// theUseSnapshotIfAvailable picks the VSS snapshot copy when Init set one up; otherwise,
        /// and for UNC sources, the live path is listed.
        /// </summary>
        public List<string> ItemNamesInDirectoryWithRelativePath ( string theRelativePath, bool theUseSnapshotIfAvailable, OpDelegate theOD, ref FError error ) {
            string realLocalPath = RealLocalPathForRelativePath ( theRelativePath, theUseSnapshotIfAvailable );
            return _sourceItemFS.ItemNamesInDirectory ( realLocalPath, theOD, ref error );
        }

        public Stat LstatRelativePath ( string theRelativePath, bool theUseSnapshotIfAvailable, OpDelegate theOD, ref FError error ) {
            string realLocalPath = RealLocalPathForRelativePath ( theRelativePath, theUseSnapshotIfAvailable );
            return _sourceItemFS.LstatPath ( realLocalPath, theOD, ref error );
        }

        public string AclTextForRelativePath ( string theRelativePath, bool theUseSnapshotIfAvailable, OpDelegate theOD, ref FError error ) {
            string realLocalPath = RealLocalPathForRelativePath ( theRelativePath, theUseSnapshotIfAvailable );
            return _sourceItemFS.AclTextForPath ( realLocalPath, theOD, ref error );
        }

        public bool ReadReparseTagAtRelativePath ( string theRelativePath, bool theUseSnapshotIfAvailable, out uint outReparseTag, OpDelegate theOD, ref FError error ) {
            string realLocalPath = RealLocalPathForRelativePath(theRelativePath, false);
            return _sourceItemFS.ReadReparseTagAtPath ( realLocalPath, out outReparseTag, theOD, ref error );
        }

        public byte[] ReadReparsePointAtRelativePath ( string theRelativePath, bool theUseSnapshotIfAvailable, out uint outReparseTag, OpDelegate theOD, ref FError error ) {
            string realLocalPath = RealLocalPathForRelativePath(theRelativePath, false);
            return _sourceItemFS.ReadReparsePointAtPath ( realLocalPath, out outReparseTag, theOD, ref error );
        }

        public FileStream OpenRelativePathForReading ( string theRelativePath, bool theUseSnapshotIfAvailable, OpDelegate theOD, ref FError error ) {
            string realLocalPath = RealLocalPathForRelativePath ( theRelativePath, theUseSnapshotIfAvailable );
            return _sourceItemFS.OpenPathForReading ( realLocalPath, theOD, ref error );
        }

        /// <summary>
        /// Checks, in order, the ignored relative-path prefixes, three fixed ProgramData folders
        /// and then the exclude expressions, returning true at the first hit. An ignored entry
        /// whose slashed form is "/" excludes everything.
        /// </summary>
        public bool ItemIsExcludedWithRelativePath ( string theRelativePath, string theRealLocalPath, string theFilename ) {
            if ( _slashedIgnoredUppercaseRelativePaths.Contains ( "/" ) ) {
                return true;
            }
            // Both sides are slashed and uppercased, so the prefix test ignores letter case.
            string relativePathSlashedUpper = Strings.Slashed ( theRelativePath ).ToUpper();
            foreach ( var ignore in _slashedIgnoredUppercaseRelativePaths ) {
                if ( relativePathSlashedUpper.StartsWith ( ignore ) ) {
                    return true;
                }
            }
            // Exact equality on the uppercased "/C/..." form, so only these folders themselves
            // match here.
            string realPath = theRealLocalPath.ToUpper();
            if ( realPath.Equals ( "/C/PROGRAMDATA/ARQ" ) ) {
                return true;
            }
            if ( realPath.Equals ( "/C/PROGRAMDATA/FENNEDOR" ) ) {
                return true;
            }
            if ( realPath.Equals ( "/C/PROGRAMDATA/ARQPROAGENT" ) ) {
                return true;
            }

            string uploadFilename = theFilename.ToUpper();

            // Regex-type exclude expressions test this Windows form of the path; a conversion
            // error stays in the local err and does not reach the caller.
            FError err = null;
            string windowsPath = Strings.GetWindowsPath ( realPath, ref err );

            // Filename-only wildcards test uploadFilename, wildcards with a slash test realPath,
            // and regex types test windowsPath.
            foreach ( ExcludeExpression excludeExpression in _excludeExpressions ) {
                if ( excludeExpression.MatchesUppercaseRealPathUppercaseFilename ( realPath, uploadFilename, windowsPath) ) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Always the live path; LocalPathInSnapshotForRelativePath gives the snapshot copy.
        /// </summary>
        public string RealLocalPathForRelativePath ( string theRelativePath ) {
            return Strings.GetStringByAppendingPathComponent ( RealLocalPath, theRelativePath );
        }

        /// <summary>
        /// Null when no VSS snapshot was set up, which includes every UNC source because that
        /// branch of Init never sets the snapshot root.
        /// </summary>
        public string LocalPathInSnapshotForRelativePath ( string theRelativePath ) {
            if ( _localPathInSnapshot != null ) {
                return Strings.GetStringByAppendingPathComponent ( _localPathInSnapshot, theRelativePath );
            }
            return null;
        }

        private BackupRunnerFolder() {
        }

        private BackupRunnerFolder Init ( BackupFolderPlan theBackupFolderPlan, Volume theMountedVolume, string theVolumeName, string theRealMountPoint,
                                          string theRelativePath, VSSVolume theVSSVolume,
                                          BackupRecord theLatestBackupRecord, BackupRecord theLatestCompleteBackupRecord, ref FError error ) {
            log.Debug ( "BackupRunnerFolder.Init: theVolumeName=" + theVolumeName + ",theRealMountPoint=" + theRealMountPoint + ",theRelativePath=" + theRelativePath );

            // Checked before any field is set, so a failure leaves nothing populated and New
            // returns null.
            if ( theRelativePath == null ) {
                error = new FError ( GetErrorDomain(), -1, "missing relative path for backup runner folder" );
                return null;
            }

            BackupFolderPlan = theBackupFolderPlan;
            _mountedVolume = theMountedVolume;
            VolumeName = theVolumeName;
            RealMountPoint = theRealMountPoint;
            // Checked after the plan and names are stored, but before RealLocalPath is built from
            // it.
            if ( theRealMountPoint == null ) {
                error = new FError ( GetErrorDomain(), -1, "missing mount point for backup selection" );
                return null;
            }
            RealLocalPath = Strings.GetStringByAppendingPathComponent ( theRealMountPoint, theRelativePath );
            // A null result stops Init, passing on whatever GetWindowsPath put in error.
            WinRealLocalPath = Strings.GetWindowsPath ( RealLocalPath, ref error );
            if ( WinRealLocalPath == null ) {
                return null;
            }
            _vssVolume = theVSSVolume;
            LatestBackupRecord = theLatestBackupRecord;
            LatestCompleteBackupRecord = theLatestCompleteBackupRecord;

            // A mount point beginning with "//" is treated as a share: it must equal,
            // case-sensitively, the UNCPath of a currently existing network volume, or Init fails.
            if ( theRealMountPoint.StartsWith("//") ) {
                List<NetworkVolume> networkVols = NetworkVolume.AllExisting ( ref error );
                if ( networkVols == null ) {
                    return null;
                }
                NetworkVolume matchingNetVol = null;
                foreach ( NetworkVolume networkVol in networkVols ) {
                    if ( networkVol.UNCPath.Equals ( theRealMountPoint ) ) {
                        matchingNetVol = networkVol;
                        break;
                    }
                }
                if ( matchingNetVol == null ) {
                    error = new FError ( GetErrorDomain(), -1, "network volume not found: " + theRealMountPoint );
                    return null;
                }

                // A missing stored password is tolerated and the share is opened with a null
                // password; any other lookup failure aborts Init.
                FError err = null;
                Secret netPwSecret = Secret.ExistingPasswordForUNCPath ( matchingNetVol.UNCPath, ref err );
                string uncPassword = null;
                if ( netPwSecret == null ) {
                    if ( err.Code != FErrorCode.PasswordNotFoundError) {
                        error = err;
                        return null;
                    }
                } else {
                    uncPassword = netPwSecret.StringValue;
                }
                // The share is opened at root "/" with the network volume's username.
                _sourceItemFS = UNCItemFS.New ( "smb", matchingNetVol.UNCPath, "/", matchingNetVol.Username, uncPassword, ref error );
                if ( _sourceItemFS == null ) {
                    return null;
                }
            } else {
                // For local volumes a VSS snapshot, if given, must have a mount point; the
                // snapshot root mirrors RealLocalPath by appending the same relative path to the
                // snapshot mount point.
                if ( _vssVolume != null ) {
                    if ( _vssVolume.MountPoint == null ) {
                        error = new FError ( GetErrorDomain(), -1, "missing mount point in VSS volume" );
                        return null;
                    }
                    _localPathInSnapshot = Strings.GetStringByAppendingPathComponent ( _vssVolume.MountPoint, theRelativePath );
                }
                _sourceItemFS = new LocalItemFS ( null, null );
            }

            // Parse exclude sets.
            _slashedIgnoredUppercaseRelativePaths = new List<string>();
            foreach ( string ignoredRelativePath in theBackupFolderPlan.IgnoredRelativePaths ) {
                _slashedIgnoredUppercaseRelativePaths.Add ( Strings.Slashed ( ignoredRelativePath ).ToUpper() );
            }

            // Wildcard excludes always produce an expression; regex excludes that fail to compile
            // are logged and skipped, and Init still returns this with the remaining expressions.
            _excludeExpressions = new List<ExcludeExpression>();
            if ( BackupFolderPlan.WildcardExcludes != null ) {
                foreach ( string excludeString in BackupFolderPlan.WildcardExcludes ) {
                    _excludeExpressions.Add ( ExcludeExpression.NewWithWildcardString ( excludeString ) );
                }
            }
            if ( BackupFolderPlan.RegexExcludes != null ) {
                foreach ( string excludeString in BackupFolderPlan.RegexExcludes ) {
                    ExcludeExpression e = ExcludeExpression.NewWithRegex ( excludeString, ref error );
                    if ( e == null ) {
                        log.Error ( "error parsing regex " + excludeString + ": " + error.Description );
                    } else {
                        _excludeExpressions.Add ( e );
                    }
                }
            }

            // Created last, so only an instance that passed every check has a non-null error list.
            BackupRecordErrors = new List<BackupRecordError>();

            return this;
        }

        /// <summary>
        /// Returns the snapshot path when the caller asks for it and Init set up a snapshot root,
        /// otherwise the live path under RealLocalPath.
        /// </summary>
        private string RealLocalPathForRelativePath ( string theRelativePath, bool theUseSnapshotIfAvailable ) {
            string localPathInSnapshot = null;
            if ( theUseSnapshotIfAvailable ) {
                localPathInSnapshot = LocalPathInSnapshotForRelativePath ( theRelativePath );
            }
            string realLocalPath = null;
            if ( localPathInSnapshot != null ) {
                realLocalPath = localPathInSnapshot;
            }

            if ( realLocalPath == null )  {
                realLocalPath = RealLocalPathForRelativePath ( theRelativePath );
            }

            return realLocalPath;
        }

        private Volume _mountedVolume;
        private VSSVolume _vssVolume;
        /// <summary>
        /// UNC file system for "//" mount points, local one otherwise; every listing, stat, ACL
        /// read, reparse read and open goes through it.
        /// </summary>
        private ItemFS _sourceItemFS;
        /// <summary>
        /// Snapshot counterpart of RealLocalPath; null unless a VSS volume was given for a local
        /// mount point.
        /// </summary>
        private string _localPathInSnapshot;
        /// <summary>
        /// Ignored relative paths in slashed, uppercased form, built once in Init.
        /// </summary>
        private List<string> _slashedIgnoredUppercaseRelativePaths;
        /// <summary>
        /// Compiled excludes in plan order, wildcards before regexes.
        /// </summary>
        private List<ExcludeExpression> _excludeExpressions;

        private static readonly ILog log = LogManager.GetLogger ( MethodBase.GetCurrentMethod().DeclaringType );

    }

}
