using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Selrinor
{
    /// <summary>
    /// A directory listing: the child nodes by name. Stored as a tree blob (WriteToStream, read
    /// back with New). Children are kept and written in ordinal name order, so equal trees give
    /// equal bytes and therefore the same blob identifier.
    /// </summary>
    public class Tree
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Format written by this program. Version 2 and later carry the large-pack flag of each
        /// BlobLoc.
        /// </summary>
        public const uint CURRENT_TREE_VERSION = 4;

        public Tree(Dictionary<string, Node> theChildNodesByName)
            : this(CURRENT_TREE_VERSION, theChildNodesByName)
        {
        }

        public Tree(uint theVersion, Dictionary<string, Node> theChildNodesByName)
        {
            Version = theVersion;
            _childNodesByName = new Dictionary<string, Node>(theChildNodesByName);
            _childNodeNames = new List<string>(_childNodesByName.Keys);
            _childNodeNames.Sort(StringComparer.Ordinal);
        }

        /// <summary>
        /// Reads a tree from the stream's current position. Returns null and sets error on a read
        /// failure or an unknown version.
        /// </summary>
        public static Tree New(MemoryStream theStream, ref FError error)
        {
            uint version = 0;
            if (!IntegerIO.ReadUInt32(ref version, theStream, ref error))
            {
                return null;
            }
            if (version < 2 || version > CURRENT_TREE_VERSION)
            {
                error = new FError(GetErrorDomain(), -1, "unsupported tree version " + version.ToString());
                return null;
            }
            ulong count = 0;
            if (!IntegerIO.ReadUInt64(ref count, theStream, ref error))
            {
                return null;
            }
            Dictionary<string, Node> childNodesByName = new Dictionary<string, Node>();
            for (ulong i = 0; i < count; i++)
            {
                string name = null;
                if (!StringIO.Read(ref name, theStream, ref error))
                {
                    return null;
                }
                Node node = Node.New(theStream, version, ref error);
                if (node == null)
                {
                    return null;
                }
                childNodesByName[name] = node;
            }
            return new Tree(version, childNodesByName);
        }

        public uint Version { get; private set; }

        public List<string> ChildNodeNames
        {
            get { return _childNodeNames; }
        }

        /// <summary>
        /// Null when there is no child with that name.
        /// </summary>
        public Node ChildNodeWithName(string theName)
        {
            Node ret = null;
            _childNodesByName.TryGetValue(theName, out ret);
            return ret;
        }

        /// <summary>
        /// Sum of the children's sizes; nodes kept only as deleted are not counted.
        /// </summary>
        public ulong ItemSize
        {
            get
            {
                ulong ret = 0;
                foreach (Node node in _childNodesByName.Values)
                {
                    if (!node.Deleted)
                    {
                        ret += node.ItemSize;
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Sum of the children's file counts; nodes kept only as deleted are not counted.
        /// </summary>
        public ulong ContainedFilesCount
        {
            get
            {
                ulong ret = 0;
                foreach (Node node in _childNodesByName.Values)
                {
                    if (!node.Deleted)
                    {
                        ret += node.ContainedFilesCount;
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Layout: version (UInt32), child count (UInt64), then for each child in name order its
        /// name (StringIO) and its node (Node.WriteToStream). The version written is this tree's
        /// own, which New then uses to read the BlobLocs back.
        /// </summary>
        public bool WriteToStream(MemoryStream theStream, ref FError error)
        {
            try
            {
                IntegerIO.WriteUInt32(Version, theStream);
                IntegerIO.WriteUInt64((ulong)_childNodeNames.Count, theStream);
                foreach (string name in _childNodeNames)
                {
                    StringIO.Write(name, theStream);
                    if (!_childNodesByName[name].WriteToStream(theStream, ref error))
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                log.Debug(e.ToString());
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            Tree other = obj as Tree;
            if (other == null || Version != other.Version || _childNodeNames.Count != other._childNodeNames.Count)
            {
                return false;
            }
            foreach (string name in _childNodeNames)
            {
                Node otherNode = other.ChildNodeWithName(name);
                if (otherNode == null || !otherNode.Equals(_childNodesByName[name]))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            return _childNodeNames.Count.GetHashCode();
        }

        #region internal
        private readonly Dictionary<string, Node> _childNodesByName;
        private readonly List<string> _childNodeNames;

        private static string GetErrorDomain()
        {
            return "TreeErrorDomain";
        }
        #endregion
    }
}
