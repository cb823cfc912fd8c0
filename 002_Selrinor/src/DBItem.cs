/*
 * Plain holder for one cached item's id, path, parent item id and directory flag.
 */
namespace Selrinor
{
	public class DBItem
	{
        public string ItemId {
            get;
            set;
        }
        public string Path {
            get;
            set;
        }
        public string ParentItemId {
            get;
            set;
        }
        public bool IsDirectory {
            get;
            set;
        }
	}
}
