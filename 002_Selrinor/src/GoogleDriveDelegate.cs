/*
 * Supplies Google Drive access tokens for refresh tokens and is told when an access token changes.
 */
namespace Selrinor
{
    public interface GoogleDriveDelegate
    {
        string GetGoogleDriveAccessTokenForRefreshToken(string theRefreshToken);
        void GoogleDriveDidChangeAccessTokenForRefreshToken(string theAccessToken, string theRefreshToken);
    }
}
