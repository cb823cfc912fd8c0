/*
 * Names of the directories that hold backup objects, one constant per storage class; the fields
 * are static but not readonly.
 */
namespace Selrinor {
    public class BackupSetConstants {
        public static string STANDARD_OBJECTS_DIR = "standardobjects";
        public static string STANDARD_IA_OBJECTS_DIR = "standardiaobjects";
        public static string ONEZONE_IA_OBJECTS_DIR = "onezoneiaobjects";
        public static string GLACIER_OBJECTS_DIR = "s3glacierobjects";
        public static string GLACIER_IR_OBJECTS_DIR = "s3glacierirobjects";
        public static string DEEP_ARCHIVE_OBJECTS_DIR = "s3deeparchiveobjects";
    }
}
