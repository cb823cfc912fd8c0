/*
 * Wraps a list of parsed plist child nodes as an array node.
 */
using System.Collections.Generic;

namespace Selrinor {
    /// <summary>
    /// A plist &lt;array&gt;.
    /// </summary>
    public class ArrayNode : PListNode {
        private readonly List<PListNode> _nodes;

        public ArrayNode(List<PListNode> theNodes) {
            // Keeps the caller's list itself, so later changes to it show in Size and lookups.
            _nodes = theNodes;
        }

        public PListNodeType GetNodeType() {
            return PListNodeType.PLN_ARRAY;
        }

        public int Size {
            get { return _nodes.Count; }
        }

        public PListNode GetPListNodeAtIndex(int theIndex) {
            return _nodes[theIndex];
        }
    }
}
