/*
 * Holds one flag, IsTarget, which is false by default or taken from a dynamic value.
 */
using log4net;

namespace AemCompanionCommon

{
    public class GetFolderEventArgs
    {
        public GetFolderEventArgs()
        {
            IsTarget = false;
        }
        public GetFolderEventArgs(dynamic info)
        {
            try
            {
                // If the value cannot bind to bool, the exception is swallowed and IsTarget stays
                // false.
                IsTarget = info;

            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
            }
        }

        public bool IsTarget { get; set; }

    }

}
