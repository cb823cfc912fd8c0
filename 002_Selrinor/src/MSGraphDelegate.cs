/*
 * Supplies Microsoft Graph access tokens for refresh tokens and is told when an access token is
 * updated.
 */
namespace Selrinor
{
    public interface MSGraphDelegate
    {
        string MSGraphAccessTokenForRefreshToken(string theRefreshToken);
        void MSGraphDidChangeAccessTokenForRefreshToken(string theUpdatedAccessToken, string theRefreshToken);
    }
}
