namespace Selrinor {
    /// <summary>
    /// Cancel and progress callbacks of CacheUsageReport (implemented by CacheUsageJob); called on
    /// the report's worker thread.
    /// </summary>
    public interface CacheUsageReportDelegate {
        bool CacheUsageReportShouldCancel();
        void CacheUsageReportProgressDidChange(string theProgress);
    }
}
