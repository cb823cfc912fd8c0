/*
 * Tracks a set of changed directory paths, each stored after Strings.Slashed, and answers whether
 * a given path counts as changed. A stored "/" marks everything as changed. Otherwise a path
 * counts as changed if it is stored itself, if a stored entry starts with it, or if one of its
 * ancestors is stored. Sets can be replaced, merged, cleared or copied from another instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Selrinor
{
	public class ChangedDirSet
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private HashSet<string> _slashedRealPaths;

		public ChangedDirSet()
		{
			_slashedRealPaths = new HashSet<string>();
		}

		/// <summary>
		/// Returns a new sorted list, so callers can change it without touching the set.
		/// </summary>
		public List<string> SortedSlashedChangedDirs()
		{
			List<string> ret = new List<string>();
			ret.AddRange(_slashedRealPaths);
			ret.Sort();

			return ret;
		}

		public bool ContainsRootDirectory()
		{
			return _slashedRealPaths.Contains("/");
		}

		public void AddRealPath(string thePath)
		{
			if (thePath.Equals("/"))
			{
				log.Info("added / as a changed path");
			}
			string slashedPath = Strings.Slashed(thePath);
			if (!_slashedRealPaths.Contains(slashedPath))
			{
				_slashedRealPaths.Add(slashedPath);
			}
		}

		/// <summary>
		/// Checks run cheapest first: the root shortcut, an exact match, a prefix scan over every
		/// stored entry, then a walk up the ancestors.
		/// </summary>
		public bool RealPathIsChanged(string theRealPath)
		{
			if (_slashedRealPaths.Contains("/"))
			{
				return true;
			}

			string slashedRealPath = Strings.Slashed(theRealPath);
			if (_slashedRealPaths.Contains(slashedRealPath))
			{
				return true;
			}
			
			/* Check if any subdirs are changed */
			foreach (string changedSubDir in _slashedRealPaths)
			{
				// This is a plain string prefix test, so any stored entry beginning with the
				// slashed path counts as changed.
				if (changedSubDir.StartsWith(slashedRealPath))
				{
					return true;
				}
			}
			
			/* check if any parent dirs are changed */
			String test_path = slashedRealPath;
			while (true)
			{
				if (_slashedRealPaths.Contains(test_path))
				{
					return true;
				}
				if (test_path.Equals("/"))
				{
					break;
				}
				
				// Steps to the parent by trimming the trailing slash, dropping the last component
				// and reslashing; the loop stops once the walk reaches "/".
				test_path = Strings.Slashed(Strings.GetStringByDeletingLastPathComponent(Strings.GetStringByDeletingTrailingSlash(test_path)));
			}

			return false;
		}

		public void SetChangedDirSet(ChangedDirSet theCDS)
		{
			_slashedRealPaths.Clear();
			foreach (string slashedRealPath in theCDS._slashedRealPaths)
			{
				_slashedRealPaths.Add(slashedRealPath);
			}
		}

		public void UnionChangedDirSet(ChangedDirSet theCDS)
		{
			foreach (string slashedRealPath in theCDS._slashedRealPaths)
			{
				_slashedRealPaths.Add(slashedRealPath);
			}
		}

		public void RemoveAllChangedDirs()
		{
			_slashedRealPaths.Clear();
		}

		/// <summary>
		/// Exposes the live set itself, so changes made through it alter this instance.
		/// </summary>
		public HashSet<string> SlashedRealPaths
		{
			get { return _slashedRealPaths; }
		}

		public ChangedDirSet Copy()
		{
			ChangedDirSet copy = new ChangedDirSet();
			foreach (string slashedPath in _slashedRealPaths)
			{
				// Goes through AddRealPath, so each already slashed path is passed through
				// Strings.Slashed again.
				copy.AddRealPath(slashedPath);
			}

			return copy;
		}
	}
}
