/*
 * Contract for getting Google access tokens, cached or new, reporting failures through FError.
 */
namespace Selrinor
{
    public interface GoogleAccessTokenGenerator
    {
        string NewOrExistingAccessToken(OpDelegate theOD, ref FError error);
        string NewAccessToken(OpDelegate theOD, ref FError error);
    }
}
