using System;

namespace AemCompanionCommon
{
    /// <summary>
    /// A change notice from the server; the two format strings passed in give the user-facing text
    /// for created and removed notices.
    /// </summary>
    public class AemNotification
    {
        private string mPath;

        private string mCreated;
        private string mRemoved;

        private const string kCreatedText = "{0} was added by {1}";
        private const string kRemovedText = "{0} was removed by {1}";

        public enum AemNotificationType { FolderCreated, FolderRemoved, AssetAdded, AssetRemoved, Unknown };

        /// <summary>
        /// Both texts are format strings where {0} receives Path and {1} receives UserId. A null
        /// text, as JSON deserialization passes, gives a default one.
        /// </summary>
        public AemNotification(string createdText, string removedText)
        {
            mCreated = createdText ?? kCreatedText;
            mRemoved = removedText ?? kRemovedText;
        }

        /// <summary>
        /// Returns the folder to open for this notice: removed items no longer exist, so their
        /// parent is used, e.g. "a/b/c.jpg" gives "a/b".
        /// </summary>
        public string GetExplorePath()
        {
            string explorePath = Path;

            if (this.GetNotificationType() == AemNotificationType.FolderRemoved ||
                this.GetNotificationType() == AemNotificationType.AssetRemoved)
            {
                // for dam:assetRemoved, the path is full path of asset before removal, we need to explore the parent folder
                // for dam:folderRemoved, the path is the full path of folder before removal, we need to explore the parent folder
                if (!String.IsNullOrWhiteSpace(explorePath) && explorePath.Contains("/"))
                {
                    explorePath = explorePath.Substring(0, explorePath.LastIndexOf("/"));
                }
            }

            return explorePath;
        }

        public AemNotificationType GetNotificationType()
        {
            AemNotificationType type = AemNotificationType.Unknown;

            // Type must match these exact lowercase strings; anything else, including null, stays
            // Unknown.
            if (this.Type == "folder-created")
            {
                type = AemNotificationType.FolderCreated;
            }
            else if (this.Type == "folder-removed")
            {
                type = AemNotificationType.FolderRemoved;
            }
            else if (this.Type == "asset-added")
            {
                type = AemNotificationType.AssetAdded;
            }
            else if (this.Type == "asset-removed")
            {
                type = AemNotificationType.AssetRemoved;
            }

            return type;
        }

        public string Type { get; set; }
        public string Path
        {
            get
            {
                return this.mPath;
            }
            set
            {
                // Values of 12 characters or fewer, null or empty are ignored and the previous
                // path is kept, so Path stays null if never set with a longer value.
                if (!String.IsNullOrEmpty(value) && value.Length > 12)
                {
                    // Drop the leading /content/dam from the full path
                    this.mPath = value.Substring(12);
                }
            }
        }
        public string UserId { get; set; }

        public override string ToString()
        {
            string message = "";

            // Unknown types fall back to the type name, since no format string applies to them.
            switch (this.GetNotificationType())
            {
                case AemNotificationType.FolderCreated:
                case AemNotificationType.AssetAdded:
                    message = String.Format(mCreated, this.Path, this.UserId);
                    break;
                case AemNotificationType.FolderRemoved:
                case AemNotificationType.AssetRemoved:
                    message = String.Format(mRemoved, this.Path, this.UserId);
                    break;
                default:
                    message = base.ToString();
                    break;
            }


            return message;
        }
    }
}
