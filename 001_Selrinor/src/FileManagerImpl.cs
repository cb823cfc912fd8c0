/*
 * Abstract file-system layer with directory creation, listing and copying, moves, removal,
 * existence and size/time queries, file streams and timestamp setters. Every method except the
 * two-argument ItemExistsAtPath takes a ref FError for failure details. The longer
 * ItemExistsAtPath overload returns Nullable<bool> and fills in the data size and last-modified
 * time through ref parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selrinor {
	public interface FileManagerImpl {
		bool CreateDirectory(string thePath, ref FError error);
		bool ItemExistsAtPath(string thePath, ref bool isDirectory);
		Nullable<bool> ItemExistsAtPath(string thePath, ref bool isDirectory, ref long outDataSize, ref DateTime outLastModifiedUtc, ref FError error);
		bool RemoveItemAtPath(string thePath, ref FError error);
		bool MoveItem(string theFromPath, string theToPath, ref FError error);
		bool CopyDirectory(string theFromDir, string theToDir, ref FError error);
		List<Stat> ListDirectory(string thePath, ref FError error);
		List<string> GetContentsOfDirectory(string thePath, ref FError error);
		FileStream OpenFile(string thePath, FileMode theMode, FileAccess theAccess, FileShare theSharing, ref FError error);
		FileStream CreateFileInputStream(string thePath, ref FError error);
		bool TouchFile(string thePath, ref FError error);
		
		Stat GetStat(string thePath, ref FError error);
		bool SetLastWriteTimeUtc(string thePath, DateTime theLastWriteTimeUTC, ref FError error);
		bool SetCreationTimeUtc(string thePath, DateTime theCreationTimeUTC, ref FError error);
	}
}
