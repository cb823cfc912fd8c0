/*
 * Builds a slash-separated relative path from pairs of tree id and name, adding each name in front
 * as the walk moves toward the root.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Selrinor
{
    public class SearchResultBuilder
    {
        public SearchResultBuilder(long theTreeId, string theName)
        {
            _treeIdNamePairs.Add(new KeyValuePair<long, string>(theTreeId, theName));
        }

        /// <summary>
        /// Copies the pairs, so pushes on the copy leave theSRB unchanged.
        /// </summary>
        public SearchResultBuilder(SearchResultBuilder theSRB)
        {
            _treeIdNamePairs.AddRange(theSRB._treeIdNamePairs);
        }

        public void PushTreeIdAndName(long theTreeId, string theName)
        {
            // Inserting at the front makes the last pushed pair the top. After new(7, "c.txt"),
            // push(5, "b") and push(3, "a"), RelativePath is "/a/b/c.txt" and TopTreeId is 3.
            _treeIdNamePairs.Insert(0, new KeyValuePair<long, string>(theTreeId, theName));
        }

        public long TopTreeId
        {
            get
            {
                return _treeIdNamePairs.First().Key;
            }
        }

        public string RelativePath
        {
            get
            {
                StringBuilder aBuilder = new StringBuilder();
                foreach (KeyValuePair<long, string> aPair in _treeIdNamePairs)
                {
                    aBuilder.Append("/");
                    aBuilder.Append(aPair.Value);
                }
                return aBuilder.ToString();
            }
        }

        /// <summary>
        /// Never empty, since both constructors add at least one pair, so First() in TopTreeId
        /// always finds an element.
        /// </summary>
        private List<KeyValuePair<long, string>> _treeIdNamePairs = new List<KeyValuePair<long, string>>();
    }
}
