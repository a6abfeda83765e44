/*
 * Converts a dynamic message object into an array of file path strings and an open flag. When the
 * object lacks those members, it falls back to an empty array and false.
 */
using Microsoft.CSharp.RuntimeBinder;
using System.Reflection;

namespace AemCompanionCommon
{
    public class OpenAssetEventArgs
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public OpenAssetEventArgs(dynamic info)
        {
            // Defaults are set first because the catches below only swallow binder errors, so a
            // missing filePaths or doOpen leaves these values as they are.
            FilePaths = new string[] { };
            IsOpen = false;

            try
            {
                object[] paths = (object[])info.filePaths;
                FilePaths = new string[paths.Length];
                for (int i = 0; i < paths.Length; i++)
                {
                    FilePaths[i] = paths[i].ToString();
                }
            }
            catch (RuntimeBinderException)
            {
            }

            try
            {
                IsOpen = info.doOpen;
            }
            catch (RuntimeBinderException)
            {
            }
        }

        public string[] FilePaths { get; set; }
        public bool IsOpen { get; set; }

    }
}
