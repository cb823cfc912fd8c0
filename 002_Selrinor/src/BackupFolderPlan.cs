/*
 * Holds one folder's settings within a backup plan, reads them from a JSON object, writes them
 * back as a dictionary, and decides whether two such settings sets are equal. The JSON constructor
 * fills every property it reads; the four list properties default to empty lists when their keys
 * are absent. The parameterless constructor leaves those lists null. ToJSON always writes the core
 * keys and the lists, but passes the optional strings and dates through helper methods. Equality
 * checks the fields in a fixed order, stops at the first difference and logs which field differed;
 * Equals and GetHashCode build on that check.
 */
using System;
using log4net;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace Selrinor
{
	public class BackupFolderPlan
	{
		/// <summary>
		/// Missing scalar keys are left to the JObjects helpers. The list keys are checked
		/// explicitly, so a plan saved without them still gets empty, non-null lists, which the
		/// comparison below relies on.
		/// </summary>
		public BackupFolderPlan(JObject theJSON) {
			this.BackupFolderUUID = JObjects.StringValue(theJSON, "backupFolderUUID");
			this.Name = JObjects.StringValue(theJSON, "name");
			this.SkipDuringBackup = JObjects.BoolValue(theJSON, "skipDuringBackup");
			this.SkipIfNotMounted = JObjects.BoolValue(theJSON, "skipIfNotMounted");
			
			if (theJSON.ContainsKey("ignoredRelativePaths")) {
				this.IgnoredRelativePaths = theJSON["ignoredRelativePaths"].ToObject<System.Collections.Generic.List<string>>();
			} else {
				this.IgnoredRelativePaths = new System.Collections.Generic.List<string>();
			}
			if (theJSON.ContainsKey("wildcardExcludes")) {
				this.WildcardExcludes = theJSON["wildcardExcludes"].ToObject<System.Collections.Generic.List<string>>();
			} else {
				this.WildcardExcludes = new System.Collections.Generic.List<string>();
			}
			if (theJSON.ContainsKey("regexExcludes")) {
				this.RegexExcludes = theJSON["regexExcludes"].ToObject<System.Collections.Generic.List<string>>();
			} else {
				this.RegexExcludes = new System.Collections.Generic.List<string>();
			}
			if (theJSON.ContainsKey("excludedDrives")) {
				// Each excluded drive is a string-to-string dictionary, and the comparison below
				// expects each one to carry a diskIdentifier key.
				this.ExcludedDrives = theJSON["excludedDrives"].ToObject<List<Dictionary<string, string>>>();
			} else {
				this.ExcludedDrives = new List<Dictionary<string, string>>();
			}
			
			this.BlobStorageClass = JObjects.StringValue(theJSON, "blobStorageClass");
			this.AllDrives = JObjects.BoolValue(theJSON, "allDrives");
			this.UseDiskIdentifier = JObjects.BoolValue(theJSON, "useDiskIdentifier");
			this.LocalPath = JObjects.StringValue(theJSON, "localPath");
			this.LocalMountPoint = JObjects.StringValue(theJSON, "localMountPoint");
			this.VaultName = JObjects.StringValue(theJSON, "vaultName");
			this.VaultCreatedDateUtc = JObjects.DateValue(theJSON, "vaultCreatedDate");
			this.PlistDeletedDateUtc = JObjects.DateValue(theJSON, "plistDeletedDate");
			this.DiskIdentifier = JObjects.StringValue(theJSON, "diskIdentifier");
			this.RelativePath = JObjects.StringValue(theJSON, "relativePath");
		}

		/// <summary>
		/// Leaves every property at its default, so the lists stay null until the caller sets them.
		/// The comparison calls SequenceEqual and Count on those lists, so they must be assigned
		/// before comparing.
		/// </summary>
		public BackupFolderPlan() {
		}
		
		public string BackupFolderUUID { get; set; }
		public string Name { get; set; }
		public bool SkipDuringBackup { get; set; }
		public bool SkipIfNotMounted { get; set; }
		public List<string> IgnoredRelativePaths { get; set; }
		public List<string> WildcardExcludes { get; set; }
		public List<string> RegexExcludes { get; set; }
		/// <summary>
		/// Each entry maps names such as diskIdentifier to string values; the order of entries in
		/// the list does not affect equality.
		/// </summary>
		public List<Dictionary<string, string>> ExcludedDrives { get; set; }
		public string BlobStorageClass { get; set; }
		public bool AllDrives { get; set; }
		public bool UseDiskIdentifier { get; set; }
		public string LocalPath { get; set; }
		public string LocalMountPoint { get; set; }
		public string VolumeName { get; set; }
		public string VaultName { get; set; }
		/// <summary>
		/// The JSON keys drop the Utc suffix: these two properties map to vaultCreatedDate and
		/// plistDeletedDate.
		/// </summary>
		public DateTime? VaultCreatedDateUtc { get; set; }
		public DateTime? PlistDeletedDateUtc { get; set; }
		public string DiskIdentifier { get; set; }
		public string RelativePath { get; set; }
		
		/// <summary>
		/// The lists and booleans are always written, even when a list is empty or null. The
		/// remaining strings and the two dates go through the Dictionaries helpers instead of the
		/// initializer.
		/// </summary>
		public Dictionary<string, Object> ToJSON() {
			Dictionary<string, Object> ret = new Dictionary<string, Object>() {
				{"backupFolderUUID", this.BackupFolderUUID},
				{"name", this.Name},
				{"skipDuringBackup", this.SkipDuringBackup},
				{"skipIfNotMounted", this.SkipIfNotMounted},
				{"ignoredRelativePaths", this.IgnoredRelativePaths},
				{"wildcardExcludes", this.WildcardExcludes},
				{"regexExcludes", this.RegexExcludes},
				{"excludedDrives", this.ExcludedDrives},
				{"blobStorageClass", this.BlobStorageClass},
				{"allDrives", this.AllDrives},
				{"useDiskIdentifier", this.UseDiskIdentifier},
			};
			Dictionaries.SetIfNotNil(ret, "localPath", this.LocalPath);
			Dictionaries.SetIfNotNil(ret, "localMountPoint", this.LocalMountPoint);
			Dictionaries.SetIfNotNil(ret, "vaultName", this.VaultName);
			Dictionaries.SetDate(ret, "vaultCreatedDate", this.VaultCreatedDateUtc);
			Dictionaries.SetDate(ret, "plistDeletedDate", this.PlistDeletedDateUtc);
			Dictionaries.SetIfNotNil(ret, "diskIdentifier", this.DiskIdentifier);
			Dictionaries.SetIfNotNil(ret, "relativePath", this.RelativePath);
			return ret;
		}
		
		/// <summary>
		/// Compares fields in a fixed order and returns false at the first difference, logging the
		/// field name and both values at debug level. The other plan must not be null, and string
		/// comparisons are case-sensitive.
		/// </summary>
		public bool IsEqualToBackupFolderPlan(BackupFolderPlan theBFP) {
			// BackupFolderUUID is checked first; GetHashCode relies on it being required for
			// equality.
			if (!this.BackupFolderUUID.Equals(theBFP.BackupFolderUUID)) {
				log.Debug("BackupFolderUUID doesn't match");
				return false;
			}
			if (!this.Name.Equals(theBFP.Name)) {
				BackupFolderPlan.log.Debug("BackupFolderPlan " + this.BackupFolderUUID + ": Name doesn't match");
				BackupFolderPlan.log.Debug("Name: " + this.Name);
				BackupFolderPlan.log.Debug("other Name: " + theBFP.Name);
				return false;
			}
			if (this.SkipDuringBackup != theBFP.SkipDuringBackup) {
				BackupFolderPlan.log.Debug("BackupFolderPlan " + this.BackupFolderUUID + ": SkipDuringBackup doesn't match");
				BackupFolderPlan.log.Debug("SkipDuringBackup: " + this.SkipDuringBackup);
				BackupFolderPlan.log.Debug("other SkipDuringBackup: " + theBFP.SkipDuringBackup);
				return false;
			}
			if (this.SkipIfNotMounted != theBFP.SkipIfNotMounted) {
				BackupFolderPlan.log.Debug("BackupFolderPlan " + this.BackupFolderUUID + ": SkipIfNotMounted doesn't match");
				BackupFolderPlan.log.Debug("SkipIfNotMounted: " + this.SkipIfNotMounted);
				BackupFolderPlan.log.Debug("other SkipIfNotMounted: " + theBFP.SkipIfNotMounted);
				return false;
			}
			// List comparisons depend on order: ["a","b"] and ["b","a"] do not match.
			if (!Enumerable.SequenceEqual<string>(this.IgnoredRelativePaths, theBFP.IgnoredRelativePaths)) {
				BackupFolderPlan.log.Debug("BackupFolderPlan " + this.BackupFolderUUID + ": IgnoredRelativePaths doesn't match");
				BackupFolderPlan.log.Debug("IgnoredRelativePaths: " + this.IgnoredRelativePaths?.ToString());
				BackupFolderPlan.log.Debug("other IgnoredRelativePaths: " + theBFP.IgnoredRelativePaths?.ToString());
				return false;
			}
			if (!Enumerable.SequenceEqual<string>(this.WildcardExcludes, theBFP.WildcardExcludes)) {
				BackupFolderPlan.log.Debug("BackupFolderPlan " + this.BackupFolderUUID + ": WildcardExcludes doesn't match");
				BackupFolderPlan.log.Debug("WildcardExcludes: " + this.WildcardExcludes?.ToString());
				BackupFolderPlan.log.Debug("other WildcardExcludes: " + theBFP.WildcardExcludes?.ToString());				
				return false;
			}
			if (!Enumerable.SequenceEqual<string>(this.RegexExcludes, theBFP.RegexExcludes)) {
				BackupFolderPlan.log.Debug("BackupFolderPlan " + this.BackupFolderUUID + ": RegexExcludes doesn't match");
				BackupFolderPlan.log.Debug("RegexExcludes: " + this.RegexExcludes?.ToString());
				BackupFolderPlan.log.Debug("other RegexExcludes: " + theBFP.RegexExcludes?.ToString());
				return false;
			}
			// Checking the counts first lets the index loop below read otherDrives[i] without
			// running past the end of that list.
			if (this.ExcludedDrives.Count != theBFP.ExcludedDrives.Count) {
				BackupFolderPlan.log.Debug("BackupFolderPlan " + this.BackupFolderUUID + ": ExcludedDrives count doesn't match");
				return false;
			}
			try
			{
				// Both lists are copied before sorting, so neither plan's own ExcludedDrives order
				// changes.
				List<Dictionary<string, string>> theseDrives = new List<Dictionary<string, string>>(this.ExcludedDrives);
				// Sorting both copies by diskIdentifier makes drive order irrelevant. For example,
				// [{diskIdentifier:B},{diskIdentifier:A}] and
				// [{diskIdentifier:A},{diskIdentifier:B}] both become A, B and then match entry by
				// entry. A drive without that key throws KeyNotFoundException, which the catch
				// below turns into false.
				theseDrives.Sort(delegate(Dictionary<string, string> a, Dictionary<string, string> b) {
					return a["diskIdentifier"].CompareTo(b["diskIdentifier"]);
				});
				List<Dictionary<string, string>> otherDrives = new List<Dictionary<string, string>>(theBFP.ExcludedDrives);
				otherDrives.Sort(delegate(Dictionary<string, string> a, Dictionary<string, string> b) {
					return a["diskIdentifier"].CompareTo(b["diskIdentifier"]);
				});
				for (int i = 0; i < theseDrives.Count; i++) {
					Dictionary<string, string> thisDictionary = theseDrives[i];
					Dictionary<string, string> theOtherDictionary = otherDrives[i];
					// Key sets are sorted before comparing because Dictionary enumeration order is
					// not guaranteed, so two drives with the same keys added in a different order
					// still match.
					List<string> keys1 = new List<string>(thisDictionary.Keys);
					List<string> keys2 = new List<string>(theOtherDictionary.Keys);
					keys1.Sort();
					keys2.Sort();
					if (!Enumerable.SequenceEqual<string>(keys1, keys2)) {
						BackupFolderPlan.log.Debug("BackupFolderPlan " + this.BackupFolderUUID + ": ExcludedDrive " + i + " keys don't match");
						return false;
					}
					foreach (string key in keys1) {
						// Values are compared with case-sensitive Equals. A null value here
						// throws, and the catch turns that into false.
						if (!thisDictionary[key].Equals(theOtherDictionary[key])) {
							BackupFolderPlan.log.Debug("BackupFolderPlan " + this.BackupFolderUUID + ": ExcludedDrive " + i + " key " + key + " values don't match");
							return false;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure while comparing drives, such as a missing key or a null value, is
				// logged and treated as not equal rather than thrown to the caller.
				log.Debug(ex);
				BackupFolderPlan.log.Error("exception comparing ExcludedDrives: " + ex.Message);
				return false;
			}
			// From here on, the nullable fields, including the two dates, are compared through
			// Objects.AreEqual rather than an instance Equals call, so this plan's value is not
			// dereferenced in this method.
			if (!Objects.AreEqual(this.BlobStorageClass, theBFP.BlobStorageClass)) {
				BackupFolderPlan.log.Debug("BackupFolderPlan " + this.BackupFolderUUID + ": BlobStorageClass doesn't match");
				BackupFolderPlan.log.Debug("BlobStorageClass: " + this.BlobStorageClass);
				BackupFolderPlan.log.Debug("other BlobStorageClass: " + theBFP.BlobStorageClass);
				return false;
			}
			if (this.AllDrives != theBFP.AllDrives) {
				BackupFolderPlan.log.Debug("BackupFolderPlan " + this.BackupFolderUUID + ": AllDrives doesn't match");
				BackupFolderPlan.log.Debug("AllDrives: " + this.AllDrives);
				BackupFolderPlan.log.Debug("other AllDrives: " + theBFP.AllDrives);
				return false;
			}
			if (this.UseDiskIdentifier != theBFP.UseDiskIdentifier) {
				BackupFolderPlan.log.Debug("BackupFolderPlan " + this.BackupFolderUUID + ": UseDiskIdentifier doesn't match");
				BackupFolderPlan.log.Debug("UseDiskIdentifier: " + this.UseDiskIdentifier);
				BackupFolderPlan.log.Debug("other UseDiskIdentifier: " + theBFP.UseDiskIdentifier);
				return false;
			}
			if (!Objects.AreEqual(this.LocalPath, theBFP.LocalPath)) {
				BackupFolderPlan.log.Debug("BackupFolderPlan " + this.BackupFolderUUID + ": LocalPath doesn't match");
				BackupFolderPlan.log.Debug("LocalPath: " + this.LocalPath);
				BackupFolderPlan.log.Debug("other LocalPath: " + theBFP.LocalPath);
				return false;
			}
			if (!Objects.AreEqual(this.LocalMountPoint, theBFP.LocalMountPoint)) {
				BackupFolderPlan.log.Debug("BackupFolderPlan " + this.BackupFolderUUID + ": LocalMountPoint doesn't match");
				BackupFolderPlan.log.Debug("LocalMountPoint: " + this.LocalMountPoint);
				BackupFolderPlan.log.Debug("other LocalMountPoint: " + theBFP.LocalMountPoint);
				return false;
			}
			if (!Objects.AreEqual(this.VaultName, theBFP.VaultName)) {
				BackupFolderPlan.log.Debug("BackupFolderPlan " + this.BackupFolderUUID + ": VaultName doesn't match");
				BackupFolderPlan.log.Debug("VaultName: " + this.VaultName);
				BackupFolderPlan.log.Debug("other VaultName: " + theBFP.VaultName);
				return false;
			}
			if (!Objects.AreEqual(this.VaultCreatedDateUtc, theBFP.VaultCreatedDateUtc)) {
				BackupFolderPlan.log.Debug("BackupFolderPlan " + this.BackupFolderUUID + ": VaultCreatedDateUtc doesn't match");
				BackupFolderPlan.log.Debug("VaultCreatedDateUtc: " + this.VaultCreatedDateUtc);
				BackupFolderPlan.log.Debug("other VaultCreatedDateUtc: " + theBFP.VaultCreatedDateUtc);
				return false;
			}
			if (!Objects.AreEqual(this.PlistDeletedDateUtc, theBFP.PlistDeletedDateUtc)) {
				BackupFolderPlan.log.Debug("BackupFolderPlan " + this.BackupFolderUUID + ": PlistDeletedDateUtc doesn't match");
				BackupFolderPlan.log.Debug("PlistDeletedDateUtc: " + this.PlistDeletedDateUtc);
				BackupFolderPlan.log.Debug("other PlistDeletedDateUtc: " + theBFP.PlistDeletedDateUtc);
				return false;
			}
			if (!Objects.AreEqual(this.DiskIdentifier, theBFP.DiskIdentifier)) {
				BackupFolderPlan.log.Debug("BackupFolderPlan " + this.BackupFolderUUID + ": DiskIdentifier doesn't match");
				BackupFolderPlan.log.Debug("DiskIdentifier: " + this.DiskIdentifier);
				BackupFolderPlan.log.Debug("other DiskIdentifier: " + theBFP.DiskIdentifier);
				return false;
			}
			if (!Objects.AreEqual(this.RelativePath, theBFP.RelativePath)) {
				BackupFolderPlan.log.Debug("BackupFolderPlan " + this.BackupFolderUUID + ": RelativePath doesn't match");
				BackupFolderPlan.log.Debug("RelativePath: " + this.RelativePath);
				BackupFolderPlan.log.Debug("other RelativePath: " + theBFP.RelativePath);
				return false;
			}			
			return true;
		}
		
		/// <summary>
		/// Any object that is not a BackupFolderPlan, including null, is unequal; otherwise the
		/// field-by-field comparison decides.
		/// </summary>
		public override bool Equals(Object obj) {
			BackupFolderPlan theOther = obj as BackupFolderPlan;
			if (theOther == null) {
				return false;
			}
			return this.IsEqualToBackupFolderPlan(theOther);
		}
		
		/// <summary>
		/// Hashes only BackupFolderUUID. This stays consistent with Equals because equal plans must
		/// share that UUID; plans that differ only in other fields share a hash.
		/// </summary>
		public override int GetHashCode() {
			return this.BackupFolderUUID.GetHashCode();
		}
		
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
