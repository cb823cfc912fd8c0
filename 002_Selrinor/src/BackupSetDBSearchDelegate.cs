namespace Selrinor
{
    /// <summary>
    /// Receives what BackupSetDB.SearchFor finds. Returning false from either method stops the
    /// search, with error set when it failed.
    /// </summary>
    public interface BackupSetDBSearchDelegate
    {
        bool BackupSetDBSearchShouldContinue(ref FError error);
        bool BackupSetDBSearchResultFound(SearchResult theSearchResult, ref FError error);
    }
}
