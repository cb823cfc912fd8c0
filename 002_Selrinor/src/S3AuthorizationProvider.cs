/*
 * Sets S3 authorization on an HTTP connection and returns the string to sign and the canonical
 * request through ref arguments.
 */
namespace Selrinor
{
    public interface S3AuthorizationProvider
    {
        int GetSignatureVersion();
        bool SetAuthorizationOnHTTPConnection(HTTPConnection theConn, string theContentSHA256, System.DateTime theNow, ref string outStringToSign, ref string outCanonicalRequest, ref FError error);
    }
}
