/*
 * Plain data holder for a category: a string ID, an integer ListID, a name and a collapsed flag.
 */
namespace ModInstallerData
{
    public class Category
    {
        public string ID {
            get;
            set;
        }
        public int ListID {
            get;
            set;
        }
        public string Name {
            get;
            set;
        }
        public bool IsCollapsed {
            get;
            set;
        }
    }
}
