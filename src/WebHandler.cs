namespace AemCompanionCommon
{
  using log4net;
  using Newtonsoft.Json;
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Reflection;
  using System.Text;
  using System.Web;
  using System.Windows.Forms;

  public class WebHandler
  {
    private ProcessExecutor mExecutor;

    /// <summary>
    /// Instantiates a new handler with the given executor
    /// </summary>
    /// <param name="executor"></param>
    public WebHandler(ProcessExecutor executor)
    {
      mExecutor = executor;
    }

    public static string UrlEncode(string toEncode)
    {
      return HttpUtility.UrlEncode(toEncode, Encoding.UTF8);
    }

    public static string UrlDecode(string toDecode)
    {
      return HttpUtility.UrlDecode(toDecode, Encoding.UTF8);
    }

    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// The request to test a path retrieves
    /// </summary>
    public static string IsMountLocationRequest
    {
        get
        {
            return "ismount";
        }
    }

    /// <summary>
    /// The request to open a given path in the browser
    /// </summary>
    public static string OpenWebRequest
    {
        get
        {
            return "openweb";
        }
    }

    /// <summary>
    /// The request to get 'more info' for a given path
    /// </summary>
    public static string MoreInfoRequest
    {
        get
        {
            return "moreinfo";
        }
    }

    /// <summary>
    /// The request to upload a folder for the given path
    /// </summary>
    public static string UploadFolderRequest
    {
        get
        {
            return "uploadfolder";
        }
    }

    /// <summary>
    /// The request to upload a folder through AEM (for removable drives if supported)
    /// </summary>
    public static string UploadFolderRemoteRequest
    {
        get
        {
            return "uploadfolderremote";
        }
    }

    /// <summary>
    /// The request to get current checked out status for a given path
    /// </summary>
    public static string CheckedOutRequest
    {
        get
        {
            return "checkedout";
        }
    }

    /// <summary>
    /// The request to get metadata for the given path
    /// </summary>
    public static string AssetRequest
    {
        get
        {
            return "asset";
        }
    }

    /// <summary>
    /// the request to open the given path locally
    /// </summary>
    public static string OpenLocalRequest
    {
        get
        {
            return "openlocal";
        }
    }

    /// <summary>
    /// the request to open 'reveal in explorer' for the given path
    /// </summary>
    public static string RevealLocalRequest
    {
        get
        {
            return "reveallocal";
        }
    }

    /// <summary>
    /// the request to get the current named pipe for the instance
    /// </summary>
    public static string CommandPipeName
    {
        get
        {
            return "AemCompanionPipe";
        }
    }

    /// <summary>
    /// the request to post a notification for the current user
    /// </summary>
    public static string NotificationRequest 
    {
        get
        {
            return "notification";
        }
    }

    /// <summary>
    /// Appends a ".ts" tick stamp to the query so every navigation URL is unique and bypasses the
    /// browser cache, while other query parameters are kept.
    /// </summary>
    public static void NavigateNoCache(WebBrowser browser, string url)
    {
      UriBuilder uriBuilder = new UriBuilder(url);

      var parts = HttpUtility.ParseQueryString(uriBuilder.Query);
      parts[".ts"] = DateTime.Now.Ticks.ToString();

      uriBuilder.Query = parts.ToString();

      browser.Navigate(uriBuilder.ToString());
    }

    /// <summary>
    /// Validates that the incoming assetPath is on the given volume path
    /// </summary>
    public static bool IsMountLocation(string assetPath, char mountedDrive)
    {
      log.DebugFormat("IsMountLocation: entering with assetPath={0}, mountedDrive={1}", assetPath, mountedDrive);

      bool isMountLocation = false;

      if (!String.IsNullOrEmpty(assetPath))
      {
        //reconcile asset path drive to mounted location
        string localDrive = Path.GetPathRoot(assetPath).ToUpper();
        log.DebugFormat("comparing local drive to mounted drive. localDrive={0}, mountedDrive={1}", localDrive == null || localDrive.Length == 0 ? '\0' : localDrive[0], mountedDrive);

        // The root is uppercased but mountedDrive is not, so callers must pass an uppercase
        // letter.
        isMountLocation = localDrive != null && localDrive.Length > 0 && (localDrive[0] == mountedDrive);
      }

      log.DebugFormat("IsMountLocation: exiting with {0}", isMountLocation);

      return isMountLocation;
    }

    /// <summary>
    /// collects the names of the checked out files within the given directory
    /// </summary>
    /// <param name="directoryPath">the incoming directory to inspect</param>
    /// <param name="cachePath">the sync cache path to use for getting checkout information</param>
    /// <returns>the names of the checked out files</returns>
    public string[] GetCheckedOutAssets(string directoryPath, string cachePath)
    {
      log.DebugFormat("GetCheckedOutAssets: entering with directoryPath={0}, cachePath={1}", directoryPath, cachePath);

      //prepare a collection
      List<string> checkedOut = new List<string>();

      //prepare to hit the file system
      CheckoutStatus checkoutStatus = GetDirectoryCheckoutStatus(directoryPath, cachePath);

      if (checkoutStatus != null && checkoutStatus.assets != null)
      {
        foreach (CheckoutStatus.AssetStatus asset in checkoutStatus.assets)
        {
          //append checked out files
          if (asset.checkedOut)
          {
            checkedOut.Add(asset.name);
          }
        }
      }

      log.DebugFormat("GetCheckedOutAssets: exiting with {0} items", checkedOut.Count);

      return checkedOut.ToArray();
    }

    /// <summary>
    /// retrieves/parses checkout information for the given directory
    /// </summary>
    /// <param name="directoryPath">The directory to search</param>
    /// <param name="cachePath">the sync cache path to use for getting checkout information</param>
    /// <returns>the checkout information</returns>
    protected virtual CheckoutStatus GetDirectoryCheckoutStatus(string directoryPath, string cachePath)
    {
      log.DebugFormat("GetDirectoryCheckoutStatus: entering with directoryPath={0}, cachePath={1}", directoryPath, cachePath);

      DirectoryInfo dirInfo = new DirectoryInfo(directoryPath);

      CheckoutStatus checkoutStatus = null;

      // Mirrors the directory under the cache by dropping its root; e.g. "D:\a\b" maps to
      // cachePath plus the converted "a\b" plus the info file name.
      string checkoutFilePath = Path.Combine(cachePath, ProcessExecutor.ConvertToRelativePath(dirInfo.FullName.Substring(dirInfo.Root.FullName.Length)), Proxy.DIRECTORY_INFO_FILENAME);
      log.DebugFormat("Checking checkout status at {0}", checkoutFilePath);

      FileInfo checkedOutFile = new FileInfo(checkoutFilePath);

      // A directory with no cached info file yields null, which GetCheckedOutAssets treats as no
      // checked-out assets.
      if (checkedOutFile.Exists)
      {
        log.DebugFormat("Directory info file {0} found, reading contents", checkedOutFile);

        //pull its contents
        using (Stream response = File.OpenRead(checkedOutFile.FullName))
        {
          if (response != null)
          {
            using (StreamReader reader = new StreamReader(response, Encoding.UTF8))
            {
              checkoutStatus = JsonConvert.DeserializeObject<CheckoutStatus>(reader.ReadToEnd());
            }
          }
        }
      }

      return checkoutStatus;
    }

    /// <summary>
    /// The encoding to use for web encoding
    /// </summary>
    public static Encoding WebEncoding
    {
        get
        {
            // ASCII, unlike the UTF-8 used by UrlEncode and UrlDecode.
            return Encoding.ASCII;
        }
    }

    /// <summary>
    /// supplies the json url given incoming Uri
    /// </summary>
    /// <param name="uri"></param>
    /// <returns></returns>
    public static string GetContentDamJsonPath(Uri uri)
    {
      UriBuilder builder = new UriBuilder(uri);

      string damPath = "/content/dam";
      string damDirectoryPath = string.Format("{0}/", damPath);

      // Trailing slashes are removed so "/content/dam/" is handled like "/content/dam".
      string path = uri.AbsolutePath.TrimEnd(new char[] { '/' });

      int dirPathIndex = -1;

      // The DAM root itself: "/content/dam" becomes "/content/dam.json".
      if (path.EndsWith(damPath))
      {
        builder.Path = string.Format("{0}.json", path);
      }
      else if ((dirPathIndex = path.IndexOf(damDirectoryPath)) > -1)
      {
        builder.Path = string.Format("{0}/content/dam.json", path.Substring(0, dirPathIndex));
      }
      else
      {
        // Paths outside the DAM get the DAM root appended, so "/" becomes "/content/dam.json"
        // after trimming.
        builder.Path = string.Format("{0}/content/dam.json", path);
      }

      return builder.ToString();
    }
  }
}
