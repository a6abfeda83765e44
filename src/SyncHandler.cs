namespace AemCompanionCommon
{
  using log4net;
  using Microsoft.Win32;
  using System;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.Reflection;

  /// <summary>
  /// Handles all common sync logic
  /// </summary>
  public static class SyncHandler
  {
    private const string kPolicyRegistry = @"HKEY_CURRENT_USER\Software\Policies\Adobe\CreativeCloud";
    private const string kOobePath = @"Adobe\OOBE";
    private const string kCoreSyncPath = @"Adobe\CoreSync";
    private const string kCreativeCloudRegistry = @"HKEY_CURRENT_USER\Software\Adobe\CreativeCloud";
    private const string kCloudFolder = @"CloudFolderPath";
    private const string kSyncEndpoint = @"SyncServiceEndpoint";
    private const string kAcceptSelfSign = @"AcceptSelfSignedSSL";

    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// The request text for enabling sync
    /// </summary>
    public static string EnableSyncRequest
    {
      // These request strings are matched by the elevated sub-process, so changing one requires
      // the receiving side to change with it.
      get
      {
        return "EnableSync";
      }
    }

    /// <summary>
    /// The request text for disabling sync
    /// </summary>
    public static string DisableSyncRequest
    {
      get
      {
        return "DisableSync";
      }
    }

    /// <summary>
    /// The request text for updating the current host
    /// </summary>
    public static string UpdateHostRequest
    {
      get
      {
        return "UpdateHost";
      }
    }

    /// <summary>
    /// The request text for updating the log level
    /// </summary>
    public static string UpdateLogLevelRequest
    {
      get
      {
        // The text differs from the property name; both sender and receiver use this property, so
        // keep it as is unless both change.
        return "UploadLogLevel";
      }
    }

    /// <summary>
    /// Handles asynchronously sending a request to enable sync under admin privileges
    /// </summary>
    /// <param name="targetAemHost">The AEM host to sync with (ex: http://localhost:4502)</param>
    public static void SubmitEnableSync(string targetAemHost)
    {
      SubmitAdminRequest(new string[] { EnableSyncRequest, targetAemHost });
    }

    /// <summary>
    /// Handles asynchronously sending a request to disable sync under admin privileges
    /// </summary>
    public static void SubmitDisableSync()
    {
      SubmitAdminRequest(new string[] { DisableSyncRequest });
    }

    /// <summary>
    /// Handles asynchronously sending a request to update the endpoint under admin privileges
    /// </summary>
    /// <param name="targetAemHost">The new AEM host to sync with</param>
    public static void SubmitUpdateHost(string targetAemHost)
    {
      SubmitAdminRequest(new string[] { UpdateHostRequest, targetAemHost });
    }

    /// <summary>
    /// Handles asynchronously sending a request to update the logging config file
    /// </summary>
    /// <param name="filePath">The file to update</param>
    /// <param name="config">The previous config file content</param>
    /// <param name="level">The level to set in the config file</param>
    public static void SubmitUpdateLogLevel(string filePath, string config, string level)
    {
      SubmitAdminRequest(new string[] { UpdateLogLevelRequest, level, filePath, config });
    }

    /// <summary>
    /// convinence method to submit requests with admin privileges
    /// </summary>
    /// <param name="arguments">the arguments to supply to the application</param>
    private static void SubmitAdminRequest(params string[] arguments)
    {
      ProcessExecutor executor = new ProcessExecutor();

      // Runs this same executable elevated with the request as arguments; any non-empty output
      // counts as failure.
      string err = executor.ExecuteNoWindow(Assembly.GetEntryAssembly().Location, true, arguments);

      if (!string.IsNullOrEmpty(err))
      {
        log.ErrorFormat("Recieved an unexpected response from administrative sub-process: {0}", err);
        // The sub-process output is only logged, and callers get a generic message.
        throw new Exception("There was an unexpected error completing the sync request");
      }
    }

    /// <summary>
    /// updates the AEM host
    /// </summary>
    /// <param name="targetAemHost">The targtet host</param>
    public static void UpdateHost(string targetAemHost)
    {
      //update the host endpoint
      SetEndpoint(targetAemHost);
    }

    /// <summary>
    /// enables sync by removing cloudfolders and updating the registry
    /// </summary>
    /// <param name="targetAemHost">The host matching the current sync state</param>
    public static void EnableSync(string targetAemHost)
    {
      // Order matters: caches are cleared before the endpoint and certificate policy are written,
      // so sync restarts against the new host.
      log.DebugFormat("EnableSync: entering with targetAemHost: {0}", targetAemHost);

      //trigger resetting sync status by removing the cloud folders
      RemoveCloudFolders();

      //update the host endpoint
      SetEndpoint(targetAemHost);

      //enable self-cert cert
      SetRegistryValue(kPolicyRegistry, kAcceptSelfSign, @"1");

      log.DebugFormat("EnableSync: exiting");
    }

    /// <summary>
    /// disables sync by removing cloudfolders and updating the registry
    /// </summary>
    public static void DisableSync()
    {
      // The policy key must exist; RemoveRegistryValue throws if it is missing, leaving cleared
      // caches.
      log.DebugFormat("DisableSync: entering");

      //trigger resetting sync status by removing the cloud folders
      RemoveCloudFolders();

      //remove the host endpoint
      RemoveRegistryValue(kPolicyRegistry, kSyncEndpoint);

      //disable self-cert cert
      RemoveRegistryValue(kPolicyRegistry, kAcceptSelfSign);

      log.DebugFormat("DisableSync: exiting");
    }

    /// <summary>
    /// Determines if the Creative Cloud process is active on this system
    /// </summary>
    /// <returns>True if Creative Cloud is currently running, otherwise false</returns>
    public static bool IsCreativeCloudRunning()
    {
      // Matches by process name without extension; any process with this exact name counts.
      return Process.GetProcessesByName(@"Creative Cloud").Count() > 0;
    }

    /// <summary>
    /// Checks the current sync state
    /// </summary>
    /// <returns></returns>
    public static bool IsSynced()
    {
      // Always reports not synced, whatever the registry holds.
      return false;
    }

    #region private implementation

    /// <summary>
    /// sets the endpoint for the provided targetAemHost
    /// </summary>
    /// <param name="targetAemHost"></param>
    private static void SetEndpoint(string targetAemHost)
    {
      log.DebugFormat("SetEndpoint: entering with targetAemHost: {0}", targetAemHost);

      //set the registry to point at the remote host
      Uri uri = new Uri(targetAemHost);
      SetRegistryValue(kPolicyRegistry, kSyncEndpoint, String.Format("{0}:{1}", uri.Host, uri.Port));

      log.Debug("SetEndpoint: exiting");
    }

    /// <summary>
    /// removes the *contents* of the oobe and coresync folders so that each is forced to refresh
    /// </summary>
    private static void RemoveCloudFolders()
    {
      log.Debug("RemoveCloudFolders: entering");

      // The configured cloud folder itself is kept and only emptied; if the registry value is
      // absent, null reaches DirectoryInfo and throws.
      RemoveFolderContents(GetRegistryValue(kCreativeCloudRegistry, kCloudFolder));
      // These two folders are deleted outright and are skipped when absent.
      RemoveFolder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + String.Format(@"\{0}", kOobePath));
      RemoveFolder(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + String.Format(@"\{0}", kCoreSyncPath));

      log.Debug("RemoveCloudFolders: exiting");
    }

    /// <summary>
    /// Removes the *contents* of the provided folder path
    /// </summary>
    /// <param name="folderPath"></param>
    private static void RemoveFolderContents(string folderPath)
    {
      log.DebugFormat("RemoveFolderContents: entering with folderPath: {0}", folderPath);

      // Throws if the folder does not exist; files held open make Delete fail part way, leaving
      // some contents removed.
      DirectoryInfo info = new DirectoryInfo(folderPath);

      //remove any files within the directory
      foreach (FileInfo file in info.GetFiles())
      {
        file.Delete();
      }

      //remove any subdirectories
      foreach (DirectoryInfo directory in info.GetDirectories())
      {
        directory.Delete(true);
      }

      log.DebugFormat("RemoveFolderContents: exiting");
    }

    /// <summary>
    /// Removes the provided folder and **all** contents of that folder
    /// </summary>
    /// <param name="folderPath"></param>
    private static void RemoveFolder(string folderPath)
    {
      log.DebugFormat("RemoveFolder: entering with folderPath: {0}", folderPath);

      if (Directory.Exists(folderPath))
      {
        Directory.Delete(folderPath, true);
        log.InfoFormat("Deleted folder {0}", folderPath);
      }


      log.Debug("RemoveFolder: exiting");
    }

    /// <summary>
    /// Gets the value of the registry at the provided path and key
    /// </summary>
    /// <param name="path"></param>
    /// <param name="key"></param>
    /// <returns></returns>
    private static string GetRegistryValue(string path, string key)
    {
      log.DebugFormat("GetRegistryValue: entering with path: {0}, key: {1}", path, key);

      // Registry.GetValue returns null for a missing value and also for a missing key here, since
      // the default is null.
      Object value = Registry.GetValue(path, key, null);

      if (value != null)
      {
        log.Debug("GetRegistryValue: exiting with value");
        return value.ToString();
      }

      log.Debug("GetRegistryValue: exiting without value");
      return null;
    }

    /// <summary>
    /// Sets the value of the registry key at the provided path to the provided value
    /// </summary>
    /// <param name="path">The path to the key</param>
    /// <param name="key">The name of the key</param>
    /// <param name="value">The value for the key</param>
    private static void SetRegistryValue(string path, string key, string value)
    {
      Registry.SetValue(path, key, value);
    }

    /// <summary>
    /// Removes the value of the registry key at the provided path
    /// </summary>
    /// <param name="path">The path to the key</param>
    /// <param name="key">The name of the key</param>
    private static void RemoveRegistryValue(string path, string key)
    {
      log.DebugFormat("RemoveRegistryValue: entering with path: {0}, key: {1}", path, key);

      // Registry.CurrentUser needs a relative subkey path, so the hive prefix from the full path
      // is stripped.
      using (RegistryKey policy = Registry.CurrentUser.OpenSubKey(path.Replace(@"HKEY_CURRENT_USER\", ""), true))
      {
        if (policy == null)
        {
          log.WarnFormat("Unable to locate registry value at path: {0}, key: {1}", path, key);
          throw new InvalidOperationException("Unable to locate expected registry key to be removed");
        }

        log.InfoFormat("Deleted registry at path: {0}, key: {1}", path, key);
        // An absent value is no error, so disabling twice does not throw.
        policy.DeleteValue(key, false);
      }

      log.Debug("RemoveRegistryValue: exiting");
    }

    #endregion
  }
}
