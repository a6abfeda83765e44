/*
 * Copies the config, level and path members of a dynamic object into three string properties, each
 * defaulting to empty.
 */
using System.Reflection;

using log4net;

namespace AemCompanionCommon

{
    public class ChangeLogLevelEventArgs
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ChangeLogLevelEventArgs(dynamic info)
        {
            this.Config = string.Empty;
            this.FilePath = string.Empty;
            this.Level = string.Empty;

            // Each member is read in its own try, so a RuntimeBinderException for one leaves only
            // that property empty while the others still load; other exception types are not
            // caught.
            try
            {
                this.Config = info.config;

            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
            }

            try
            {
                this.Level = info.level;

            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
            }

            try
            {
                this.FilePath = info.path;
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
            }
        }

        public string Config { get; set; }
        public string Level { get; set; }
        public string FilePath { get; set; }

    }

}
