namespace Selrinor
{
    /// <summary>
    /// Hash that names a backup set's blobs. Stored as its integer in backupconfig.json, so never
    /// renumber; 0 is no valid type.
    /// </summary>
    public enum BlobIdentifierType : int
    {
        SHA1 = 1,
        SHA256 = 2
    }
}
