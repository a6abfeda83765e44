/*
 * Polls a server for change notifications and offers static helpers for cookies, proxies, display
 * sizes and drive space. RequestChanges runs GetNotifications on a worker task, which builds the
 * notification URL from TargetAemHost and the GUID given to the constructor, attaches cookies read
 * from the Windows internet cookie store, and keeps polling while replies report success.
 * TargetAemHost must be set through UpdateHost or the property before a request is made.
 */
using System;
using System.Reflection;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using log4net;
using log4net.Config;

namespace AemCompanionCommon
{
    public class ApplicationHandler
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public enum ApplicationStatus
        {
            Disconnected,
            Idle,
            Transferring,
            Connecting
        };

        /// <summary>
        /// Filled with the host's scheme, host name and port, then the notification GUID, so any
        /// path in TargetAemHost is dropped.
        /// </summary>
        const string kNotificationUrl = "{0}://{1}:{2}/content/dam.companion.notification.json?id={3}";
        /// <summary>
        /// Flag passed to InternetGetCookieEx so that HttpOnly cookies are returned along with the
        /// others.
        /// </summary>
        const int InternetCookieHttponly = 0x2000;

        /// <summary>
        /// Guarded by mRequestLock; true while another round of polling is due, and reset to false
        /// at the start of each round.
        /// </summary>
        bool mRequesting;
        object mRequestLock = new object();
        Guid mNotificationGuid;

        public ApplicationHandler(Guid appGuid)
        {
            TargetAemHost = null;
            mNotificationGuid = appGuid;
        }

        [DllImport(@"wininet.dll", EntryPoint = "InternetGetCookieEx", SetLastError = true)]
        protected static extern bool InternetGetCookieEx(string url, string cookieName, StringBuilder cookieData, ref int size, Int32 dwFlags, IntPtr lpReserved);

        /// <summary>
        /// Returns null when the cookie store call fails or yields no text. The first call uses a
        /// 128K-character buffer; on failure datasize holds the size the API reported, and the call
        /// is retried once with a buffer of that size.
        /// </summary>
        protected static CookieContainer GetUriCookieContainer(Uri uri)
        {
            CookieContainer cookies = null;

            // Determine the size of the cookie
            int datasize = 128 * 1024;
            StringBuilder cookieData = new StringBuilder(datasize);
            if (!InternetGetCookieEx(uri.ToString(), null, cookieData, ref datasize, InternetCookieHttponly, IntPtr.Zero))
            {
                if (datasize < 0)
                    return null;

                // Allocate stringbuilder large enough to hold the cookie
                cookieData = new StringBuilder(datasize);
                if (!InternetGetCookieEx(
                    uri.ToString(),
                    null, cookieData,
                    ref datasize,
                    InternetCookieHttponly, IntPtr.Zero))
                    return null;
            }

            if (cookieData.Length > 0)
            {
                cookies = new CookieContainer();
                // The store returns pairs as "a=1; b=2", while SetCookies expects commas between
                // cookies, so each semicolon is swapped for a comma.
                cookies.SetCookies(uri, cookieData.ToString().Replace(';', ','));
            }

            return cookies;
        }
        /// <summary>
        /// Never returns null: a null container from GetUriCookieContainer leaves the empty
        /// collection.
        /// </summary>
        public static CookieCollection GetCookies(Uri uri)
        {
            log.DebugFormat("GetCookies: entering with uri={0}", uri);
            CookieContainer cc = GetUriCookieContainer(uri);
            CookieCollection coll = new CookieCollection();
            if (cc != null)
                coll = cc.GetCookies(uri);
            log.DebugFormat("GetCookies: exiting with {0} cookies", coll.Count);
            return coll;
        }

        public static CookieCollection GetCookiesForHost(string host)
        {
            if (!String.IsNullOrEmpty(host))
            {
                if (!host.EndsWith("/"))
                {
                    host = host + "/";
                }

                return GetCookies(new Uri(host));
            }
            return new CookieCollection();
        }

        public Task<AemNotificationResponse[]> RequestChanges(string targetAemHost)
        {
            // The work runs on a thread-pool task from the default task factory, and the host used
            // is whatever TargetAemHost holds when GetNotifications runs.
            return Task<AemNotificationResponse[]>.Factory.StartNew(() => GetNotifications());
        }

        private AemNotificationResponse[] GetNotifications()
        {
            // Polls the notification api again for as long as it reports changes.
            List<AemNotificationResponse> notifications = new List<AemNotificationResponse>();

            // Calls are serialized on mRequestLock, so a second caller waits until the running
            // poll ends and then performs its own.
            lock (mRequestLock)
            {
                if (!mRequesting)
                {
                    mRequesting = true;

                    // Built outside the try, so a null or relative TargetAemHost throws here and
                    // faults the returned task instead of being logged.
                    Uri host = new Uri(TargetAemHost);

                    while (mRequesting)
                    {
                        // Cleared up front so the loop ends unless this round sets it again; only
                        // a successful reply does.
                        mRequesting = false;

                        try
                        {
                            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(string.Format(kNotificationUrl, host.Scheme, host.Host, host.Port, mNotificationGuid));
                            webRequest.CookieContainer = ApplicationHandler.GetUriCookieContainer(host);
                            using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                            {
                                if (webResponse.StatusCode == HttpStatusCode.OK)
                                {
                                    string responseData = new StreamReader(webResponse.GetResponseStream()).ReadToEnd();
                                    log.Debug("Received valid response from AEM notification system");
                                    // A reply with a true success flag is kept and triggers
                                    // another request at once. A false flag ends the loop, and a
                                    // timeout reason is an expected end, so it is not logged as a
                                    // warning.
                                    AemNotificationResponse result = JsonConvert.DeserializeObject<AemNotificationResponse>(responseData);
                                    if (result.Success)
                                    {
                                        notifications.Add(result);
                                        mRequesting = true;
                                    }
                                    else
                                    {
                                        if(result.GetReason() != AemNotificationResponse.AemNotificationResponseReason.Timeout)
                                        {
                                            log.WarnFormat("Received unexpected failure response from AEM notification system: {0}", result.Reason);
                                        }
                                    }
                                }
                                else
                                {
                                    log.WarnFormat("Received unexpected response from AEM notification system: {0}, {1}", webResponse.StatusCode, webResponse.StatusDescription);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Any failure, such as a network error or a non-success status thrown
                            // by GetResponse, ends polling; replies gathered in earlier rounds are
                            // still returned.
                            log.Error("Unable to connect to AEM notification system", e);
                        }
                    }
                }
            }

            return notifications.ToArray();
        }

        public void UpdateHost(string targetAemHost)
        {
            this.TargetAemHost = targetAemHost;
        }

        public string TargetAemHost { get; set; }

        /// <summary>
        /// Only logs entry and exit; the host argument is not stored.
        /// </summary>
        public void EnableNotifications(string targetAemHost)
        {
            log.DebugFormat("EnableNotifications: entering with targetAemHost: {0}", targetAemHost);

            log.Debug("EnableNotifications: exiting");
        }

        public void DisableNotifications()
        {
            log.Debug("DisableNotifications: entering");
            log.Debug("DisableNotifications: exiting");
        }

        private static IWebProxy sWebProxy = null;
        /// <summary>
        /// The system proxy is fetched once and cached in a static field. GetProxy returns the
        /// destination itself when no proxy applies, so a result equal to host means none, and null
        /// is returned.
        /// </summary>
        public static Uri GetSystemProxySettings(string aemHost)
        {
            log.DebugFormat("GetSystemProxySettings: entering with aemHost={0}", aemHost);
            if (sWebProxy == null)
            {
                sWebProxy = WebRequest.GetSystemWebProxy();
            }

            Uri host = new Uri(aemHost);

            Uri proxyHost = sWebProxy.GetProxy(host);
            if (proxyHost != null && host != proxyHost)
            {
                log.DebugFormat("Configured proxy: {0}", proxyHost.ToString());
                return proxyHost;
            }
            else
            {
                log.Debug("No proxy configured");
                return null;
            }
        }

        /// <summary>
        /// Divides by 1024 with integer division while a larger unit exists, so 5,000,000 gives
        /// 4882 and then 4 and prints "4 MB", and 1536 prints "1 KB"; units stop at TB.
        /// </summary>
        public static string GetDisplaySize(int sizeInBytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            while (sizeInBytes >= 1024 && order < sizes.Length - 1)
            {
                order++;
                sizeInBytes = sizeInBytes / 1024;
            }

            return String.Format("{0:0.##} {1}", sizeInBytes, sizes[order]);
        }

        private static System.IO.DriveInfo GetDriveInfo(string path)
        {
            log.DebugFormat("GetDriveInfo: entering with path {0}", path);

            string rootPath = System.IO.Path.GetPathRoot(path);
            log.DebugFormat("Creating DriveInfo from drive {0}", rootPath);
            System.IO.DriveInfo dInfo = new System.IO.DriveInfo(rootPath);

            return dInfo;
        }
        public static long GetTotalDriveSpace(string path)
        {
            System.IO.DriveInfo dInfo = GetDriveInfo(path);
            return dInfo.TotalSize;
        }
        public static long GetFreeDriveSpace(string path)
        {
            System.IO.DriveInfo dInfo = GetDriveInfo(path);
            return dInfo.TotalFreeSpace;
        }
        /// <summary>
        /// Returns a fraction from 0 to 1, not a percentage, based on the space available to the
        /// current user: 50 GB available on a 200 GB drive gives 0.25.
        /// </summary>
        public static double GetAvailableDriveSpacePercent(string path)
        {
            System.IO.DriveInfo dInfo = GetDriveInfo(path);
            log.DebugFormat("Available space: {0}, total space: {1}", dInfo.AvailableFreeSpace, dInfo.TotalSize);
            return (double)dInfo.AvailableFreeSpace / (double)dInfo.TotalSize;
        }
    }
}
