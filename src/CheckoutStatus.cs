/*
 * Plain data holder for a path, whether it is a folder, the checkout state of each asset with who
 * holds it, and a menu template carrying a more-info title and url; it has no behaviour.
 */
using log4net;

namespace AemCompanionCommon
{
    public class CheckoutStatus
    {
        
        public string path { get; set; }
        public bool isFolder { get; set; }
        public AssetStatus[] assets { get; set; }
        public MenuTemplate menuTemplate { get; set; }

        public class AssetStatus
        {
            public string name { get; set; }
            public bool checkedOut { get; set; }
            public string checkedOutBy { get; set; }
        }

        public class MenuTemplate
        {
            public MoreInfo moreinfo { get; set; }
        }

        public class MoreInfo
        {
            public string title { get; set; }
            public string url { get; set; }
        }
    }
}
