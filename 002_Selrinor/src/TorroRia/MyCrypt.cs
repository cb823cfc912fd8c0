/*
 * Managed layouts of the Windows CryptoAPI structures CERT_NAME_BLOB and CRYPT_KEY_PROV_INFO, used
 * for interop.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace TorroRia
{
public struct CERT_NAME_BLOB {
    public int cbData;
    public IntPtr pbData;
    };

public struct CRYPT_KEY_PROV_INFO {
    /// <summary>
    /// These strings are marshalled as wide-character pointers to match the native LPWSTR fields.
    /// </summary>
    [MarshalAs(UnmanagedType.LPWStr)]
    public string pwszContainerName;
    [MarshalAs(UnmanagedType.LPWStr)]
    public string pwszProvName;
    public uint dwProvType;
    public uint dwFlags;
    public uint cProvParam;
    public IntPtr rgProvParam;
    public uint dwKeySpec;
    };
}
