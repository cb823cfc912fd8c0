namespace Selrinor {
    /// <summary>
    /// HRESULTs of Win32 errors as Marshal.GetHRForException reports them for an IOException:
    /// 0x80070000 | the Win32 error number (ERROR_SHARING_VIOLATION 32, ERROR_LOCK_VIOLATION 33).
    /// </summary>
    public static class HRESULT {
        public const uint ERROR_SHARING_VIOLATION = 0x80070020;
        public const uint ERROR_LOCK_VIOLATION = 0x80070021;
    }
}
