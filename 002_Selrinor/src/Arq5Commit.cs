/*
 * Decodes a binary commit record from a stream into an Arq5Commit, and converts commits to and
 * from a JSON dictionary. New reads untagged fields strictly in stream order. The version number
 * from the 10-byte header decides which optional fields are present and what defaults apply to
 * absent ones. Any reader failure sets error and makes New return null, leaving the stream
 * part-consumed. The field constructor derives the computer name from the location. ToJSON and the
 * JObject constructor use the same keys, so a commit can be cached as JSON and rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Selrinor
{
    public class Arq5Commit
    {
	    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Highest commit format New accepts, the version stamped by the field constructor, and the
		/// only version whose stream carries an ArqVersion string.
		/// </summary>
		private static readonly int CURRENT_COMMIT_VERSION = 12;

		private int _commitVersion;
		private String _author;
		private String _comment;
		private BlobKey _parentCommitBlobKey;
		private BlobKey _treeBlobKey;
		private String _location;
		private String _computer;
		private DateTime _creationDateUtc;
		private List<CommitFailedFile> _commitFailedFiles;
		private bool _hasMissingNodes;
		private bool _isComplete;
		private byte[] _bucketXMLData;
		private String _arqVersion;

        /// <summary>
        /// Reads one commit from theStream, which must be positioned at its header. The reads below
        /// must stay in this exact order: fields carry no tags, so a skipped or extra read shifts
        /// every later field.
        /// </summary>
        public static Arq5Commit New(MemoryStream theStream, ref FError error) {
	        byte[] bytes = Streams.ReadExactly(theStream, 10, ref error);
	        if (bytes == null) {
	            return null;
	        }
            String str = Encoding.UTF8.GetString(bytes);

			// The header is exactly ten bytes, so three characters follow "CommitV": "CommitV012"
			// yields version 12, and any header without that prefix or with a non-digit among them
			// fails the match.
			Match match = Regex.Match(str, "^CommitV(\\d+)$");
	        if (!match.Success) {
		        error = new FError(GetErrorDomain(), -1, "invalid commit header: " + str);
		        return null;
	        }

			uint theCommitVersion = UInt32.Parse(match.Groups[1].Value);
	        // Older versions are accepted and handled by the version checks below; only newer ones
	        // are rejected.
	        if (theCommitVersion > CURRENT_COMMIT_VERSION) {
		        error = new FError(GetErrorDomain(), -1, "invalid Commit version: " + theCommitVersion);
                return null;
	        }

	        string theAuthor = null;
	        if (!StringIO.Read(ref theAuthor, theStream, ref error)) {
		        return null;
	        }

	        string theComment = null;
	        if (!StringIO.Read(ref theComment, theStream, ref error)) {
		        return null;
	        }

	        ulong theParentsCount = 0;
	        if (!IntegerIO.ReadUInt64(ref theParentsCount, theStream, ref error)) {
		        return null;
	        }

	        BlobKey theParentCommitBlobKey = null;
	        // Each parent entry is a SHA1 string plus, from version 4, a stretched-key flag. Every
	        // entry must be read to advance the stream, even though only the first is kept.
	        for (ulong i = 0; i < theParentsCount; i++) {
		        string sha1 = null;
		        if (!StringIO.Read(ref sha1, theStream, ref error)) {
			        return null;
		        }
		        bool isStretched = false;
		        if (theCommitVersion >= 4) {
			        if (!BooleanIO.Read(ref isStretched, theStream, ref error)) {
				        return null;
			        }
		        }

		        // Ignore others. Quite possible for there to be multiple parents. Mergeing happens for Dropbox.
		        if (theParentCommitBlobKey == null) {
			        // Parent keys are always built with S3 storage and no compression, whatever
			        // the commit version.
			        theParentCommitBlobKey = BlobKey.New(sha1, Arq5StorageType.S3, isStretched, BlobKeyCompressionType.BlobKeyCompressionNone, ref error);
			        if (theParentCommitBlobKey == null) {
				        log.Error("failed to create parent commit BlobKey with sha1 " + sha1 + ": " + (error != null ? error.ToString() : null));
				        return null;
			        }
		        } else {
			        log.Error("IGNORING EXTRA PARENT COMMIT BLOB KEY!");
		        }
	        }

	        string theTreeSHA1 = null;
	        if (!StringIO.Read(ref theTreeSHA1, theStream, ref error)) {
		        return null;
	        }
	        bool theTreeIsStretched = false;
	        if (theCommitVersion >= 4) {
		        if (!BooleanIO.Read(ref theTreeIsStretched, theStream, ref error)) {
			        return null;
		        }
	        }
	        BlobKeyCompressionType theTreeCompressionType = BlobKeyCompressionType.BlobKeyCompressionNone;
	        // Tree compression depends on version: below 8 it is none; 8 to 10 store a bool mapped
	        // to Gzip or none; 11 and up store a UInt32 cast straight to BlobKeyCompressionType,
	        // so the stored numbers must match the enum's values.
	        if (theCommitVersion >= 8 && theCommitVersion <= 10) {
		        bool wasCompressed = false;
		        if (!BooleanIO.Read(ref wasCompressed, theStream, ref error)) {
			        return null;
		        }
		        theTreeCompressionType = wasCompressed ? BlobKeyCompressionType.BlobKeyCompressionGzip : BlobKeyCompressionType.BlobKeyCompressionNone;
	        } else if (theCommitVersion >= 11) {
		        UInt32 type = 0;
		        if (!IntegerIO.ReadUInt32(ref type, theStream, ref error)) {
			        return null;
		        }
		        theTreeCompressionType = (BlobKeyCompressionType)type;
	        }
	        BlobKey theTreeBlobKey = BlobKey.New(theTreeSHA1, Arq5StorageType.S3, theTreeIsStretched, theTreeCompressionType, ref error);
	        if (theTreeBlobKey == null) {
		        log.Debug("failed to create tree BlobKey with sha1 " + theTreeSHA1 + ": " + (error != null ? error.ToString() : null));
		        return null;
	        }

	        string location = null;
	        if (!StringIO.Read(ref location, theStream, ref error)) {
		        return null;
	        }
	        // The obsolete fields below are read and dropped only to keep the stream aligned for
	        // the creation date that follows.
	        if (theCommitVersion < 8) {
		        // Obsolete local mount path:
				string ignore = null;
		        if (!StringIO.Read(ref ignore, theStream, ref error)) {
			        return null;
		        }
		        if (theCommitVersion >= 4) {
			        // Obsolete local path is stretch-encrypted flag:
			        bool ignore2 = false;
			        if (!BooleanIO.Read(ref ignore2, theStream, ref error)) {
				        return null;
			        }
		        }
	        }

	        // Creation date.
	        DateTime? creationDate = null;
	        if (!DateIO.Read(ref creationDate, theStream, ref error)) {
		        return null;
	        }
	        // Left empty, never null, for commits below version 3, so ToJSON and callers can
	        // iterate it.
	        List<CommitFailedFile> theCommitFailedFiles = new List<CommitFailedFile>();
	        // Version 1 commits don't have failed files.
	        if (theCommitVersion >= 3) {
		        ulong commitFailedFilesCount = 0;
		        if (!IntegerIO.ReadUInt64(ref commitFailedFilesCount, theStream, ref error)) {
			        return null;
		        }
		        for (ulong i = 0; i < commitFailedFilesCount; i++) {
			        CommitFailedFile commitFailedFile = CommitFailedFile.NewCommitFailedFile(theStream, ref error);
			        if (commitFailedFile == null) {
				        return null;
			        }
			        theCommitFailedFiles.Add(commitFailedFile);
		        }
	        }
	        // Defaults for versions that lack the field: no missing nodes before version 8, and a
	        // commit counts as complete before version 9.
	        bool hasMissingNodes = false;
	        if (theCommitVersion >= 8) {
		        if (!BooleanIO.Read(ref hasMissingNodes, theStream, ref error)) {
			        return null;
		        }
	        }
	        bool isComplete = true;
	        if (theCommitVersion >= 9) {
		        if (!BooleanIO.Read(ref isComplete, theStream, ref error)) {
			        return null;
		        }
	        }
	        // Stays null before version 5; ToJSON writes that as an empty string.
	        byte[] theBucketXMLData = null;
	        if (theCommitVersion >= 5) {
		        if (!DataIO.Read(ref theBucketXMLData, theStream, ref error)) {
			        return null;
		        }
	        }

	        String arqVersion = null;
	        // Only version 12 streams store the Arq version string; for earlier versions it stays
	        // null and ToJSON omits the key.
	        if (theCommitVersion >= CURRENT_COMMIT_VERSION) {
		        if (!StringIO.Read(ref arqVersion, theStream, ref error)) {
			        return null;
		        }
	        }

	        return new Arq5Commit(theAuthor, theComment, theParentCommitBlobKey, theTreeBlobKey, location, (DateTime)creationDate, theCommitFailedFiles, hasMissingNodes, isComplete, theBucketXMLData, arqVersion);
		}

		private static String GetErrorDomain() {
	    	return "Arq5CommitErrorDomain";
		}

		private static String ComputerFromLocation(String theLocation) {
	        try {
		        Match m = Regex.Match(theLocation, "^file://([^/]+)/");
		        if (m.Success) {
			        return HttpUtility.UrlDecode(m.Groups[1].Value);
		        }
	        } catch (Exception e) {
		        log.Error("failed to read Commit location: " + e.Message);
	        }
	        return null;
		}

		/// <summary>
		/// Builds a copy of theCommit with a different parent key. Reference fields such as the
		/// failed-file list and the bucket XML bytes are shared with theCommit, not copied, so
		/// changes to one are seen through the other.
		/// </summary>
		public Arq5Commit(Arq5Commit theCommit, BlobKey theParentCommitBlobKey) {
	        // Cloned from theCommit except for the parent commit.
	        _author = theCommit.Author;
	        _comment = theCommit.Comment;
	        _parentCommitBlobKey = theParentCommitBlobKey;
	        _treeBlobKey = theCommit.TreeBlobKey;
	        _location = theCommit.Location;
	        _computer = theCommit.Computer;
	        _creationDateUtc = theCommit.CreationDateUtc;
	        _commitFailedFiles = theCommit.CommitFailedFiles;
	        _hasMissingNodes = theCommit.HasMissingNodes;
	        _isComplete = theCommit.IsComplete;
	        _bucketXMLData = theCommit.BucketXMLData;
		}

		/// <summary>
		/// _commitVersion is always set to CURRENT_COMMIT_VERSION, whatever version the data came
		/// from. _computer is the host decoded from theLocation, or null if it names none.
		/// </summary>
		public Arq5Commit(String theAuthor, String theComment, BlobKey theParentCommitBlobKey, BlobKey theTreeBlobKey, String theLocation, DateTime theCreationDateUtc, List<CommitFailedFile> theCommitFailedFiles, bool theHasMissingNodes, bool theIsComplete, byte[] theBucketXMLData, String theArqVersion) {
	        _commitVersion = CURRENT_COMMIT_VERSION;
	        _author = theAuthor;
	        _comment = theComment;
	        _parentCommitBlobKey = theParentCommitBlobKey;
	        _treeBlobKey = theTreeBlobKey;
	        _location = theLocation;
	        _computer = ComputerFromLocation(theLocation);
	        _creationDateUtc = theCreationDateUtc;
	        _commitFailedFiles = theCommitFailedFiles;
	        _hasMissingNodes = theHasMissingNodes;
	        _isComplete = theIsComplete;
	        _bucketXMLData = theBucketXMLData;
	        _arqVersion = theArqVersion;
		}

		// Properties
		public int CommitVersion {
			get {
				return _commitVersion;
			}
		}

		public String Author {
			get {
				return _author;
			}
		}

		public String Comment {
			get {
				return _comment;
			}
		}

		public BlobKey ParentCommitBlobKey {
			get {
				return _parentCommitBlobKey;
			}
		}

		public BlobKey TreeBlobKey {
			get {
				return _treeBlobKey;
			}
		}

		public String Location {
			get {
				return _location;
			}
		}

		public String Computer {
			get {
				return _computer;
			}
		}

		public DateTime CreationDateUtc {
			get {
				return _creationDateUtc;
			}
		}

		public List<CommitFailedFile> CommitFailedFiles {
			get {
				return _commitFailedFiles;
			}
		}

		public bool HasMissingNodes {
			get {
				return _hasMissingNodes;
			}
		}

		public bool IsComplete {
			get {
				return _isComplete;
			}
		}

		public byte[] BucketXMLData {
			get {
				return _bucketXMLData;
			}
		}

		public String ArqVersion {
			get {
				return _arqVersion;
			}
		}

		// Ctor from dictionary
        public Arq5Commit(Newtonsoft.Json.Linq.JObject json) {
	        // Rebuilds a commit from the dictionary ToJSON produces, reading the same keys.
	        _author = JObjects.StringValue(json, "author");
	        _comment = JObjects.StringValue(json, "comment");
	        // ToJSON omits this key for a commit with no parent, in which case the field stays
	        // null.
	        if (json.ContainsKey("parentCommitBlobKey")) {
		        _parentCommitBlobKey = new BlobKey(json["parentCommitBlobKey"]);
	        }
	        _treeBlobKey = new BlobKey(json["treeBlobKey"]);
	        _location = JObjects.StringValue(json, "location");
	        // creationDate is seconds since 1970 as a double, the same form ToJSON writes.
	        _creationDateUtc = Dates.UtcDateWithTimeIntervalSince1970(JObjects.DoubleValue(json, "creationDate"));
	        _commitFailedFiles = new List<CommitFailedFile>();
	        // The key must be present as an array, otherwise the foreach fails on null; ToJSON
	        // always writes it, possibly empty.
	        foreach(Newtonsoft.Json.Linq.JToken jToken in json["commitFailedFiles"] as Newtonsoft.Json.Linq.JArray) {
		        _commitFailedFiles.Add(new CommitFailedFile(jToken as Newtonsoft.Json.Linq.JObject));
	        }

	        _hasMissingNodes = JObjects.BoolValue(json, "hasMissingNodes");
	        _isComplete = JObjects.BoolValue(json, "isComplete");
	        // A commit whose bucket XML was null comes back as an empty byte array, because ToJSON
	        // writes null data as "".
	        _bucketXMLData = System.Text.Encoding.UTF8.GetBytes(JObjects.StringValue(json, "bucketXML"));
	        _arqVersion = JObjects.StringValue(json, "arqVersion");
		}

		/// <summary>
		/// Produces the key set the JObject constructor reads back; the parent key and arqVersion
		/// appear only when non-null.
		/// </summary>
		public Dictionary<string, object> ToJSON() {
	        Dictionary<string, object> d = new Dictionary<string, object>();
	        d.Add("author", Author);
	        d.Add("comment", Comment);
	        if (ParentCommitBlobKey != null) {
		        d.Add("parentCommitBlobKey", ParentCommitBlobKey.ToJSON());
	        }
	        d.Add("treeBlobKey", _treeBlobKey.ToJSON());
	        d.Add("location", _location);
	        d.Add("creationDate", Dates.TimeIntervalSince1970(_creationDateUtc));
	        List<Dictionary<string, object>> failedFiles = new List<Dictionary<string, object>>();
	        foreach (CommitFailedFile cff in _commitFailedFiles) {
		        failedFiles.Add(cff.ToJSON());
	        }
	        d.Add("commitFailedFiles", failedFiles);
	        d.Add("hasMissingNodes", _hasMissingNodes);
	        d.Add("isComplete", _isComplete);
	        d.Add("bucketXML", _bucketXMLData != null ? System.Text.Encoding.UTF8.GetString(_bucketXMLData) : "");
	        if (_arqVersion != null) {
		        d.Add("arqVersion", _arqVersion);
	        }
	        return d;
		}
	}
}
