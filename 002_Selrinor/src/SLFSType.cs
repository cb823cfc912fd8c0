/*
 * Storage location types with explicit int values, starting at 1.
 */
namespace Selrinor
{
    public enum SLFSType : int
    {
        kSLFSTypeS3 = 1,
        kSLFSTypeWasabi,
        kSLFSTypeS3Compatible,
        kSLFSTypeAmazonDrive,
        kSLFSTypeB2,
        kSLFSTypeDropbox,
        kSLFSTypeOneDrive,
        kSLFSTypeSharePoint,
        kSLFSTypeGoogleCloudStorage,
        kSLFSTypeGoogleDrive,
        /// <summary>
        /// The numbering jumps to 12 here, so no member has the value 11, and the members after
        /// this one count up from 12.
        /// </summary>
        kSLFSTypeSFTP = 12,
        kSLFSTypeFolder,
        kSLFSTypeArqPremium,
        kSLFSTypeFilebase,
        kSLFSTypeStorj,
        kSLFSTypePCloud,
        kSLFSTypeMegaS4
    }
}
