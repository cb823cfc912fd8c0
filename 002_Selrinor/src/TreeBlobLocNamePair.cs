/*
 * Pairs a tree's blob location with the entry name that RepoDB's search and parent lookups found
 * in it.
 */
namespace Selrinor
{
        public class TreeBlobLocNamePair
        {
                public BlobLoc TreeBlobLoc { get; set; }
                public string Name { get; set; }
        }
}
