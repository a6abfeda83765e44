/*
 * Tests for the library panel and sync handlers run against temporary XDG config and data folders
 * and a temporary cloud folder registered under the Creative Cloud registry key. The constructor
 * notes which registry keys and whether the home folder's .mono folder existed, then sets the
 * variables and registry value. Dispose clears the variables and deletes the keys and .mono folder
 * that were absent beforehand. Each fact takes a handler through enable, host update and disable,
 * checking files or registry values after each step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AemCompanionCommon.Tests
{
    /// <summary>
    /// Points the application data folders at temporary ones, and leaves the home folder's Mono
    /// registry as it was.
    /// </summary>
    public class SyncTests : IDisposable
    {
        const string kPolicy = @"HKEY_CURRENT_USER\Software\Policies\Adobe\CreativeCloud";
        const string kCreativeCloud = @"HKEY_CURRENT_USER\Software\Adobe\CreativeCloud";

        readonly string mConfig = Support.TempDir();
        readonly string mData = Support.TempDir();
        readonly string mCloudFolder = Support.TempDir();
        readonly string mMono = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".mono");
        readonly bool mHadMono;
        readonly string[] mNewKeys;

        public SyncTests()
        {
            mHadMono = Directory.Exists(mMono);
            // This must run before Registry.SetValue below, which creates the missing keys;
            // afterwards nothing would look missing and Dispose would leave them behind.
            mNewKeys = new[] { kPolicy, kCreativeCloud }.Select(FirstMissingKey).ToArray();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", mConfig);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", mData);
            Registry.SetValue(kCreativeCloud, "CloudFolderPath", mCloudFolder);
        }

        /// <summary>
        /// Gives the first key of the path that does not exist yet, so that it can be deleted.
        /// </summary>
        static string FirstMissingKey(string path)
        {
            // Skip(1) drops the hive name, so for kPolicy the probes are "Software", then
            // "Software\Policies", and so on; the first one not found is returned, and deleting
            // its tree removes everything the test added beneath it.
            string key = null;
            foreach (string part in path.Split('\\').Skip(1))
            {
                key = key == null ? part : key + "\\" + part;
                using (RegistryKey existing = Registry.CurrentUser.OpenSubKey(key))
                {
                    if (existing == null)
                        return key;
                }
            }
            // Null means the whole path already existed, and Dispose skips it.
            return null;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            foreach (string key in mNewKeys.Where(k => k != null))
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            // On Mono, registry writes can create this folder, so it is removed only when the test
            // run brought it into being.
            if (!mHadMono)
                Directory.Delete(mMono, true);
        }

        [Fact]
        public void PointsLibraryPanel()
        {
            string file = Path.Combine(mConfig, "Adobe", "Creative Cloud Libraries", "debug");
            Directory.CreateDirectory(Path.GetDirectoryName(file));

            LibraryPanelHandler.EnableLibraryPanelSync("https://aem.test:4502/assets.html");
            // The stored host is host and port without scheme or path.
            Assert.Equal("aem.test:4502", (string)JObject.Parse(File.ReadAllText(file))["storageHost"]);
            LibraryPanelHandler.UpdateHost("http://other.test/");
            // A URL with no port gets the scheme's default, here 80 for http.
            Assert.Equal("other.test:80", (string)JObject.Parse(File.ReadAllText(file))["storageHost"]);
            LibraryPanelHandler.DisableLibraryPanelSync();
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void SwitchesSyncClient()
        {
            File.WriteAllText(Path.Combine(mCloudFolder, "a.txt"), "a");
            Directory.CreateDirectory(Path.Combine(mCloudFolder, "b"));
            string oobe = Directory.CreateDirectory(Path.Combine(mData, "Adobe", "OOBE")).FullName;
            string coreSync = Directory.CreateDirectory(Path.Combine(mConfig, "Adobe", "CoreSync")).FullName;

            SyncHandler.EnableSync("https://aem.test:4502");
            // Enabling sync empties the cloud folder of files and subfolders alike.
            Assert.Empty(Directory.EnumerateFileSystemEntries(mCloudFolder));
            Assert.False(Directory.Exists(oobe));
            Assert.False(Directory.Exists(coreSync));
            Assert.Equal("aem.test:4502", Registry.GetValue(kPolicy, "SyncServiceEndpoint", null));
            Assert.Equal("1", Registry.GetValue(kPolicy, "AcceptSelfSignedSSL", null));

            SyncHandler.UpdateHost("http://other.test:8080");
            Assert.Equal("other.test:8080", Registry.GetValue(kPolicy, "SyncServiceEndpoint", null));

            SyncHandler.DisableSync();
            Assert.Null(Registry.GetValue(kPolicy, "SyncServiceEndpoint", null));
            Assert.Null(Registry.GetValue(kPolicy, "AcceptSelfSignedSSL", null));
            // Disabling leaves the emptied folder in place.
            Assert.True(Directory.Exists(mCloudFolder));

            Assert.False(SyncHandler.IsCreativeCloudRunning());
            string client = Path.Combine(mData, "Creative Cloud");
            // A copy of sleep named "Creative Cloud" stands in for the client; the argument 30
            // keeps it alive for 30 seconds while the check runs, and Kill ends it early.
            File.Copy("/bin/sleep", client);
            using (Process running = Process.Start(client, "30"))
            {
                Assert.True(SyncHandler.IsCreativeCloudRunning());
                running.Kill();
            }
        }

        [Fact]
        public void DisableSyncNeedsPolicyKey()
        {
            // With the policy key gone, DisableSync has nothing to clear and throws instead.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Policies\Adobe\CreativeCloud", false);
            Assert.Throws<InvalidOperationException>(() => SyncHandler.DisableSync());
        }
    }
}
