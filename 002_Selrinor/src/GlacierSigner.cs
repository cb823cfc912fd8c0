/*
 * Signs a string using a date stamp, region name and service name.
 */
namespace Selrinor
{
    public interface GlacierSigner
    {
        string SignString(string theString, string theDateStamp, string theRegionName, string theServiceName);
    }
}
