/*
 * Walks each storage location's backups cache directory and adds up file sizes for every backup
 * set folder found there. Sizes are split into categories by first-level subfolder, and files
 * lying directly in the set folder count as "other". Generate returns a dictionary with total
 * bytes, per-category totals, one entry per set (storage location name, UUID, matching plan name
 * and whether that plan is active) and the elapsed seconds. The delegate is asked before each set
 * whether to cancel and is told which set is being measured. A cancellation or any I/O exception
 * ends the report with an error and no partial result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Selrinor {
    /// <summary>
    /// Measures the local backup caches (cache.noindex/backups/&lt;storage location id&gt;/&lt;backup set
    /// UUID&gt;): bytes per category (the first folder below a backup set's cache, e.g.
    /// "blobpacks", "treepacks", "files") and per backup set, with the plan it belongs to and
    /// whether that plan is active. Asks its delegate between backup sets whether to stop.
    /// </summary>
    public class CacheUsageReport {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Active plans are matched by PlanDbId to fill planIsActive. All plans are searched by
        /// UUID and storage location to name each set's plan.
        /// </summary>
        private readonly List<BackupPlan> _activePlans;
        private readonly List<BackupPlan> _allPlans;
        private readonly List<StorageLocation> _storageLocations;
        private readonly CacheUsageReportDelegate _delegate;

        public CacheUsageReport(List<BackupPlan> theActivePlans, List<BackupPlan> theAllPlans, List<StorageLocation> theStorageLocations, CacheUsageReportDelegate theDelegate) {
            _activePlans = theActivePlans;
            _allPlans = theAllPlans;
            _storageLocations = theStorageLocations;
            _delegate = theDelegate;
        }

        public static string GetErrorDomain() {
            return "CacheUsageReportErrorDomain";
        }

        public Dictionary<string, object> Generate(ref FError error) {
            Stopwatch stopwatch = Stopwatch.StartNew();
            long totalBytes = 0;
            // treepacks is seeded with 0, so it appears in the result even when no cache holds
            // tree packs. Other categories appear only once a folder with that name is found.
            Dictionary<string, long> categories = new Dictionary<string, long> { { "treepacks", 0 } };
            List<object> backupSets = new List<object>();
            foreach (StorageLocation sl in _storageLocations) {
                // The cache path is built from DbId, so locations without one are skipped, as are
                // locations whose cache directory does not exist.
                if (!sl.DbId.HasValue) {
                    continue;
                }
                string slCacheDir = Strings.TryGetWindowsPath(CachedFile.BackupsCacheDirForStorageLocationDbId(sl.DbId.Value));
                if (!Directory.Exists(slCacheDir)) {
                    continue;
                }
                // Each subdirectory is treated as one backup set's cache, and its folder name is
                // used as the backup set UUID.
                foreach (string setDir in Directory.GetDirectories(slCacheDir)) {
                    // Checked once per backup set, so a cancel waits for the set being measured to
                    // finish, and everything gathered so far is discarded.
                    if (_delegate.CacheUsageReportShouldCancel()) {
                        error = new FError(GetErrorDomain(), FErrorCode.CANCELED, "cache usage report cancelled");
                        return null;
                    }
                    string backupSetUUID = Path.GetFileName(setDir);
                    _delegate.CacheUsageReportProgressDidChange("Measuring " + sl.Name + " / " + backupSetUUID);
                    long setBytes = 0;
                    try {
                        foreach (string categoryDir in Directory.GetDirectories(setDir)) {
                            long bytes = BytesUnder(categoryDir);
                            string category = Path.GetFileName(categoryDir);
                            // Example: two sets that each have a 10-byte "blobpacks" folder leave
                            // categories["blobpacks"] at 20. A category name seen for the first
                            // time starts from 0.
                            categories[category] = (categories.ContainsKey(category) ? categories[category] : 0L) + bytes;
                            setBytes += bytes;
                        }
                        long looseBytes = 0;
                        // Only files directly in the set folder are counted here. Deeper files
                        // were already counted under their category, so nothing is counted twice.
                        foreach (string file in Directory.GetFiles(setDir)) {
                            looseBytes += new FileInfo(file).Length;
                        }
                        if (looseBytes > 0) {
                            categories["other"] = (categories.ContainsKey("other") ? categories["other"] : 0L) + looseBytes;
                            setBytes += looseBytes;
                        }
                    } catch (Exception e) {
                        error = new FError(GetErrorDomain(), -1, "error measuring " + setDir + ": " + e.Message);
                        return null;
                    }
                    totalBytes += setBytes;
                    // The plan must match both UUID and storage location, because the same set
                    // folder name can appear under several locations. With no match, planName is
                    // null and planIsActive is false.
                    BackupPlan plan = _allPlans.Find(p => p.PlanUUID == backupSetUUID && p.StorageLocationDbId == sl.DbId);
                    Dictionary<string, object> setJSON = new Dictionary<string, object>();
                    setJSON["storageLocationName"] = sl.Name;
                    setJSON["backupSetUUID"] = backupSetUUID;
                    setJSON["planName"] = plan != null ? plan.Name : null;
                    setJSON["planIsActive"] = plan != null && _activePlans.Exists(p => p.PlanDbId == plan.PlanDbId);
                    setJSON["bytes"] = setBytes;
                    backupSets.Add(setJSON);
                }
            }
            Dictionary<string, object> ret = new Dictionary<string, object>();
            ret["totalBytes"] = totalBytes;
            ret["categories"] = categories;
            ret["backupSets"] = backupSets;
            // Covers the whole scan and is reported in seconds as a double; CacheUsageSummary
            // prints it with one decimal.
            ret["durationSeconds"] = stopwatch.Elapsed.TotalSeconds;
            log.Info("cache usage: " + totalBytes + " bytes in " + backupSets.Count + " backup set caches");
            return ret;
        }

        private static long BytesUnder(string theDir) {
            // Sums file lengths recursively under theDir. Empty folders contribute 0, and
            // directories themselves add no size.
            long ret = 0;
            foreach (string file in Directory.EnumerateFiles(theDir, "*", SearchOption.AllDirectories)) {
                ret += new FileInfo(file).Length;
            }
            return ret;
        }
    }
}
