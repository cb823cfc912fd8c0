/*
 * Maps an error's domain and code, plus whether it has a backup folder UUID, to High or Moderate.
 * No other severity is ever returned.
 */
using System;

namespace Selrinor{
    public static class ActivityErrorClassifier {
        /// <summary>
        /// Checks run in a fixed order: domain-specific pairs, then codes that count as High in any
        /// domain, then the missing-folder rule, with Moderate as the fallback. For example, code
        /// -47 is High only in StorageLocationFSErrorDomain. In any other domain it is not in the
        /// switch, so it ends as Moderate unless the folder UUID is nil.
        /// </summary>
        public static ActivityErrorSeverity SeverityForError(string theErrorDomain, int theErrorCode, bool theBackupFolderUUIDIsNil){
            // A null domain skips the domain-specific pairs but can still match the code list
            // below.
            if(theErrorDomain != null){
                // Only these three SQLite result codes count as High, and only in the domain
                // reported by ArqDatabase.GetErrorDomain.
                if(theErrorDomain.Equals(ArqDatabase.GetErrorDomain()) && (theErrorCode == SQLiteConstants.SQLITE_CORRUPT || theErrorCode == SQLiteConstants.SQLITE_READONLY || theErrorCode == SQLiteConstants.SQLITE_NOTADB)){
                    return ActivityErrorSeverity.High;
                }
                if(theErrorDomain.Equals("StorageLocationFSErrorDomain") && theErrorCode == -47){
                    return ActivityErrorSeverity.High;
                }
                if(theErrorDomain.Equals(SelrinorPremiumStorageConstants.ErrorDomain) && theErrorCode == 500){
                    return ActivityErrorSeverity.High;
                }
            }
            // These codes count as High whatever the domain is, including a null domain.
            switch(theErrorCode){
            case -50:
            case -46:
            case -44:
            case -42:
            case -41:
            case -40:
            case -35:
            case -26:
            case -5:
                return ActivityErrorSeverity.High;
            default:
                break;
            }
            // An error not tied to any backup folder counts as High, whatever its code.
            if(theBackupFolderUUIDIsNil){
                return ActivityErrorSeverity.High;
            }
            return ActivityErrorSeverity.Moderate;
        }
    }
}
