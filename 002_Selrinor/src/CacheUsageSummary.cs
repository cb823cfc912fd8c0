/*
 * Formats a cache usage report JObject as indented lines: the total, categories sorted by size and
 * then by name, and the scan duration. Each part is printed only if its key is present in the
 * report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// Plain-text form of a cache usage report (CacheUsageReport.Generate): the total, each
    /// category largest first, and how long the scan took. talvinex prints it; the agent sends it
    /// to support beside the report.
    /// </summary>
    public class CacheUsageSummary {
        public static string TextForReport(JObject theReport) {
            StringBuilder sb = new StringBuilder();
            sb.Append("Cache usage\n");
            // Missing keys are skipped, so a report without totalBytes or durationSeconds still
            // yields the heading and the categories.
            long? totalBytes = JObjects.LongValueOrNull(theReport, "totalBytes");
            if (totalBytes.HasValue) {
                sb.Append("  total: " + SizeText(totalBytes.Value) + "\n");
            }
            JObject categories = theReport["categories"] as JObject;
            if (categories != null) {
                List<KeyValuePair<string, long>> sizes = new List<KeyValuePair<string, long>>();
                foreach (KeyValuePair<string, JToken> entry in categories) {
                    sizes.Add(new KeyValuePair<string, long>(entry.Key, entry.Value.Value<long>()));
                }
                // Largest first. Ties sort by name with ordinal comparison, so "blobpacks" and
                // "files" both at 0 bytes always print in that order, regardless of culture.
                foreach (KeyValuePair<string, long> size in sizes.OrderByDescending(s => s.Value).ThenBy(s => s.Key, StringComparer.Ordinal)) {
                    sb.Append("  " + size.Key + ": " + SizeText(size.Value) + "\n");
                }
            }
            double? durationSeconds = JObjects.DoubleValueOrNull(theReport, "durationSeconds");
            if (durationSeconds.HasValue) {
                sb.Append("  scan took " + durationSeconds.Value.ToString("F1") + " seconds\n");
            }
            return sb.ToString();
        }

        private static string SizeText(long theBytes) {
            // Negative counts show as zero in the readable part, because GetDescriptionForSize
            // takes an unsigned value. The raw count in parentheses stays as given.
            return ByteSize.GetDescriptionForSize(theBytes < 0 ? 0 : (ulong)theBytes) + " (" + theBytes + " bytes)";
        }
    }
}
