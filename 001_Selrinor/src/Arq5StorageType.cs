namespace Selrinor {
    /// <summary>
    /// Storage types supported in Arq5.<br/>
    /// Note: 1=S3, 2=Glacier, 3=S3 + Glacier(redundant)
    /// </summary>
    public enum Arq5StorageType : int {
        /// <summary>
        /// Starts at 1; default(Arq5StorageType) is 0 and matches no named type.
        /// </summary>
        S3 = 1,
        Glacier = 2,
        S3Glacier = 3,
    }
}
