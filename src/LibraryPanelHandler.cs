/*
 * Points a library panel at a storage host by writing a small JSON debug file under the user's
 * roaming application-data folder, and turns that off by deleting the file. Enabling always
 * deletes any old file first, and UpdateHost simply re-enables with the new host.
 * IsLibraryPanelSynced always reports false.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
using Newtonsoft.Json;

namespace AemCompanionCommon
{
    public static class LibraryPanelHandler
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        const string kDebugFilePath = @"Adobe\Creative Cloud Libraries\debug";

        public static void UpdateHost(string targetAemHost)
        {
            EnableLibraryPanelSync(targetAemHost);
        }

        public static void EnableLibraryPanelSync(string hostUrl)
        {
            log.DebugFormat("EnableLibraryPanelSync: entering with hostUrl: {0}", hostUrl);

            // Remove any leftover debug file
            DisableLibraryPanelSync();

            // Create the debug file, this should cause the Library panel to redirect accordingly
            Uri host = new Uri(hostUrl);
            log.InfoFormat("Creating Creative Cloud debug file at {0}", GetFullDebugFilePath());
            // The file holds a four-line JSON object with only the host name and port. A URL with
            // no explicit port gets the scheme default, so an https host is written as host:443.
            // File.WriteAllLines does not create the folder, so it must already exist.
            File.WriteAllLines(GetFullDebugFilePath(), new string[] {
                "{",
                "\"currentEnvironment\":\"production\",",
                string.Format("\"storageHost\":\"{0}:{1}\"", host.Host, host.Port),
                "}" });

            log.Debug("EnableLibraryPanelSync: exiting");
        }

        public static void DisableLibraryPanelSync()
        {
            log.Debug("DisableLibraryPanelSync: entering");

            if (File.Exists(GetFullDebugFilePath()))
            {
                File.Delete(GetFullDebugFilePath());
                log.InfoFormat("Deleted Creative Cloud debug file at {0}", GetFullDebugFilePath());
            }

            log.Debug("DisableLibraryPanelSync: exiting");
        }

        public static bool IsLibraryPanelSynced()
        {
            return false;
        }

        private static string GetFullDebugFilePath()
        {
            return String.Format("{0}\\{1}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), kDebugFilePath);
        }
    }
}
