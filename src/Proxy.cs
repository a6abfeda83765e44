/*
 * Bridges the UI and a NodeBackend. Commands from the UI are sent to the backend as commands or
 * events, and the backend's callbacks are raised again as .NET events on the GUI thread.
 * Constructing the Proxy with a backend, or calling Initialize, runs SetBackend, which subscribes
 * the handlers and then starts the backend. Every callback is marshalled through the
 * IThreadSafeControl given to SetThreadSafeControl, so that control has to be set before the
 * backend raises anything. Outgoing calls go through ProcessExecutor: most are fire-and-forget,
 * while Stop and ChangeCacheRoot await the command before an optional follow-up. Static properties
 * keep the last login URL, webserver URL, content path and cache path, and all instances share
 * them.
 */
using log4net;
using System;
using System.Dynamic;
using System.Net;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.IO;

namespace AemCompanionCommon
{
    public class Proxy
    {
        /// <summary>
        /// One logger for the class, named after the declaring type.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static readonly string DIRECTORY_INFO_FILENAME = ".cq-directory-info.json";

        public event EventHandler OnReady;
        public event EventHandler<BackendEventArgs> OnLoggedIn;
        public event EventHandler<BackendEventArgs> OnShowMoreInfo;
        public event EventHandler<BackendEventArgs> OnUnauthorized;
        public event EventHandler<BackendEventArgs> OnCacheSize;
        public event EventHandler<BackendEventArgs> OnSavePreferences;
        public event EventHandler OnStopped;
        public event EventHandler<ProgressEventArgs> OnProgress;
        public event EventHandler<SyncEventArgs> OnSync;
        public event EventHandler<GetFolderEventArgs> OnGetFolder;
        public event EventHandler<ToggleDialogEventArgs> OnToggleDialog;
        public event EventHandler<BackendEventArgs> OnOpenAsset;
        public event EventHandler<ChangeLogLevelEventArgs> OnLogLevelChange;
        public event EventHandler OnShowAssetStatus;
        /// <summary>
        /// Raised with Connecting on login or network loss, Idle on network restore or transfer
        /// end, and Transferring on transfer start.
        /// </summary>
        public event EventHandler<ApplicationHandler.ApplicationStatus> OnStatusChange;
        public event EventHandler<BackendEventArgs> OnNotification;

        /// <summary>
        /// Stays null when the backend-less constructor is used, until Initialize supplies one; the
        /// command methods dereference it without a check.
        /// </summary>
        private NodeBackend mBackend;
        /// <summary>
        /// Null after construction; InvokeOnGuiThread dereferences it, so SetThreadSafeControl must
        /// run before any backend callback arrives.
        /// </summary>
        private IThreadSafeControl mThreadControl;
        private string mApplicationVersion;
        /// <summary>
        /// Sent unchanged to the backend as the "preferences" event once the backend reports its
        /// webserver.
        /// </summary>
        private Object mSettings;

        /// <summary>
        /// Static and set only by the "loggedin" event, so every Proxy instance sees the same
        /// value.
        /// </summary>
        public static string LoggedInUrl { get; private set; }

        /// <summary>
        /// Passes a null backend, so nothing is subscribed or started until Initialize is called.
        /// </summary>
        public Proxy(int port, string proxyRoot, string applicationVersion, Object settings)
        {
            DoConstruct(null, port, proxyRoot, applicationVersion, settings);
        }

        /// <summary>
        /// Handlers are invoked through this control, so it must be set before the backend becomes
        /// active.
        /// </summary>
        public void SetThreadSafeControl(IThreadSafeControl control)
        {
            mThreadControl = control;
        }

        public Proxy(NodeBackend backend, int port, string proxyRoot, string applicationVersion, Object settings)
        {
            DoConstruct(backend, port, proxyRoot, applicationVersion, settings);
        }

        /// <summary>
        /// The version is stored before SetBackend because SetBackend passes mApplicationVersion
        /// into the backend's Initialize.
        /// </summary>
        private void DoConstruct(NodeBackend backend, int port, string proxyRoot, string applicationVersion, Object settings)
        {
            mThreadControl = null;
            mApplicationVersion = applicationVersion;
            mSettings = settings;
            SetBackend(backend, port, proxyRoot);
        }

        /// <summary>
        /// Builds a NodeBackend that logs to logPath and wires it exactly as the constructor with a
        /// backend does.
        /// </summary>
        public void Initialize(string logPath, int port, string proxyRoot)
        {
            SetBackend(new NodeBackend(logPath), port, proxyRoot);
        }

        /// <summary>
        /// Handlers are attached before mBackend.Initialize so that events raised during startup
        /// are not missed. A null backend is only stored, and nothing is subscribed or started.
        /// </summary>
        private void SetBackend(NodeBackend backend, int port, string proxyRoot)
        {
            mBackend = backend;

            if (mBackend != null)
            {
                mBackend.OnProgress += new NodeBackend.ProxyEventArgs(backend_OnProgress);
                mBackend.OnSync += new NodeBackend.ProxyEventArgs(backend_OnSync);
                mBackend.OnGetFolder += new NodeBackend.ProxyEventArgs(backend_OnGetFolder);
                mBackend.OnToggleDialog += new NodeBackend.ProxyEventArgs(backend_OnToggleDialog);
                mBackend.OnReady += new EventHandler(backend_OnReady);
                mBackend.OnLogLevelChange += new NodeBackend.ProxyEventArgs(backend_OnLogLevelChange);
                mBackend.OnEvent += new NodeBackend.BackendDelegate(backend_OnEvent);

                mBackend.Initialize(port, proxyRoot, Environment.OSVersion.ToString(), mApplicationVersion);
            }
        }

        private void InvokeOnGuiThread(System.Windows.Forms.MethodInvoker action)
        {
            mThreadControl.InvokeThreadSafe(action, true);
        }

        /// <summary>
        /// Dispatches on the event name inside the GUI-thread callback. Names that match no branch
        /// are only logged and otherwise dropped, and each handler is raised only when it has
        /// subscribers.
        /// </summary>
        private void backend_OnEvent(object sender, BackendEventArgs args)
        {
            InvokeOnGuiThread(() =>
            {
                log.DebugFormat("received {0} event from backend", args.EventName);
                // The static paths are assigned before any handler runs, so OnStatusChange and
                // OnLoggedIn subscribers can already read LoggedInUrl, ContentPath and CachePath.
                if (args.EventName == "loggedin")
                {
                    LoggedInUrl = args.GetString("url");
                    ContentPath = args.GetString("content");
                    CachePath = args.GetString("cache");

                    if (OnStatusChange != null) OnStatusChange(this, ApplicationHandler.ApplicationStatus.Connecting);

                    if (OnLoggedIn != null) OnLoggedIn(this, args);
                }
                else if (args.EventName == "showmoreinfo")
                {
                    if (OnShowMoreInfo != null) OnShowMoreInfo(this, args);
                }
                else if (args.EventName == "webserver")
                {
                    // The URL is stored first. The settings are then pushed asynchronously, so
                    // this GUI-thread callback does not wait for the send.
                    WebserverUrl = args.GetString("url");

                    ProcessExecutor.FireAndForget(async () => {
                        // grab settings and send to node backend
                        await mBackend.SendEvent("preferences", mSettings);
                    });
                }
                else if (args.EventName == "cachesize")
                {
                    if (OnCacheSize != null) OnCacheSize(this, args);
                }
                else if (args.EventName == "longdownload" || args.EventName == "cachecleared" || args.EventName == "uploadAlreadyInProgress")
                {
                    // These three event names share one notification event, and subscribers tell
                    // them apart by args.EventName.
                    if (OnNotification != null) OnNotification(this, args);
                }
                else if (args.EventName == "networkloss")
                {
                    // A network loss moves the status back to Connecting and also raises a
                    // notification; "networkrestored" later sets Idle.
                    if (OnStatusChange != null) OnStatusChange(this, ApplicationHandler.ApplicationStatus.Connecting);
                    if (OnNotification != null) OnNotification(this, args);
                }
                else if (args.EventName == "networkrestored")
                {
                    if (OnStatusChange != null) OnStatusChange(this, ApplicationHandler.ApplicationStatus.Idle);
                }
                else if (args.EventName == "transferstart")
                {
                    if (OnStatusChange != null) OnStatusChange(this, ApplicationHandler.ApplicationStatus.Transferring);
                }
                else if (args.EventName == "transferend")
                {
                    if (OnStatusChange != null) OnStatusChange(this, ApplicationHandler.ApplicationStatus.Idle);
                }
                else if (args.EventName == "unauthorized")
                {
                    if (OnUnauthorized != null) OnUnauthorized(this, args);
                }
                else if (args.EventName == "savePreferences")
                {
                    if (OnSavePreferences != null) OnSavePreferences(this, args);
                }
                else if (args.EventName == "showassetstatus")
                {
                    if (OnShowAssetStatus != null) OnShowAssetStatus(this, new EventArgs());
                }
                else if (args.EventName == "openassets")
                {
                    if (OnOpenAsset != null) OnOpenAsset(this, args);
                }
            });
        }

        /// <summary>
        /// Unlike the other handlers, this one does not format the data into its log line; the
        /// payload goes only to ChangeLogLevelEventArgs.
        /// </summary>
        private void backend_OnLogLevelChange(object sender, dynamic data)
        {
            log.Debug("backend_OnLogLevelChange: entering with data");
            InvokeOnGuiThread(() =>
            {
                if (OnLogLevelChange != null) OnLogLevelChange(this, new ChangeLogLevelEventArgs(data));
            });
        }

        /// <summary>
        /// Each dynamic-payload handler logs the raw data on the backend's thread, then builds its
        /// typed event args inside the GUI-thread callback.
        /// </summary>
        private void backend_OnToggleDialog(object sender, dynamic data)
        {
            log.DebugFormat("backend_OnToggleDialog: entering with data={0}", data);
            InvokeOnGuiThread(() =>
            {
                if (OnToggleDialog != null) OnToggleDialog(this, new ToggleDialogEventArgs(data));
               });
        }

        private void backend_OnReady(object sender, EventArgs e)
        {
            log.DebugFormat("Node backend ready");
            InvokeOnGuiThread(() =>
            {
                if (OnReady != null)
                {
                    OnReady(this, new EventArgs());
                }
            });
        }

        private void backend_OnGetFolder(object sender, dynamic data)
        {
            log.DebugFormat("backend_OnGetFolder: entering with data={0}", data);
            InvokeOnGuiThread(() =>
            {
                if (OnGetFolder != null) OnGetFolder(this, new GetFolderEventArgs(data));
            });
        }

        private void backend_OnSync(object sender, dynamic data)
        {
            log.DebugFormat("backend_OnSync: entering with data={0}", data);
            InvokeOnGuiThread(() =>
            {
                if (OnSync != null) OnSync(this, new SyncEventArgs(data));
            });
        }

        private void backend_OnProgress(object sender, dynamic data)
        {
            log.DebugFormat("backend_OnProgress: entering with data={0}", data);
            InvokeOnGuiThread(() =>
            {
                if (OnProgress != null) OnProgress(this, new ProgressEventArgs(data));
            });
        }

        /// <summary>
        /// Set from the "webserver" event and shared statically across instances.
        /// </summary>
        public static string WebserverUrl { get; private set; }
        public static string ContentPath { get; private set; }
        public static string CachePath { get; private set; }
        /// <summary>
        /// Same as the backend-less constructor, so Initialize must still be called before the
        /// backend can be used.
        /// </summary>
        public static Proxy CreateProxy(int port, string proxyRoot, string applicationVersion, Object settings)
        {
            log.Debug("CreateProxy: entering");
            Proxy proxy = new Proxy(port, proxyRoot, applicationVersion, settings);
            log.Debug("CreateProxy: exiting");
            return proxy;
        }

        /// <summary>
        /// Executes "stop" through AwaitThenCall and raises OnStopped in the follow-up only when
        /// emitStopped is true. Callers that stop without wanting the event pass false.
        /// </summary>
        public void Stop(bool emitStopped = true)
        {
            log.Debug("Stop: entering");

            ProcessExecutor.AwaitThenCall(() =>
            {
                return mBackend.Execute("stop");
            }, () =>
            {
                if (emitStopped)
                {
                    if (OnStopped != null) OnStopped(this, new EventArgs());
                }
            });
            log.Debug("Stop: exiting");
        }

        public void ChangeCacheRoot(string newRoot)
        {
            log.Debug("ChangeCacheRoot: entering");
            // Passing only newRoot makes GetConfig return an object holding just cacheRoot, so the
            // other settings are not sent.
            ProcessExecutor.AwaitThenCall(() =>
            {
                // Only the cache root is changed. The command is awaited, so a failure is logged.
                return mBackend.Execute("changeconfig", GetConfig(null, newRoot, null));
            }, null);
            log.Debug("ChangeCacheRoot: exiting");
        }

        /// <summary>
        /// Builds a changeconfig payload with only the settings supplied. A string counts when it
        /// is non-empty and the proxy counts when it is non-null, and the proxy is sent as its
        /// string form. For example, (url, null, proxy) gives { url, proxy }, and (null, root,
        /// null) falls through every branch to the default { cacheRoot = root }.
        /// </summary>
        protected static Object GetConfig(string targetUrl, string cacheRoot, Uri proxyUrl)
        {
            // The default covers both the cache-root-only case and the case with nothing supplied;
            // in the second, cacheRoot is null or empty and is sent as it is.
            Object retVal = new
            {
                cacheRoot = cacheRoot
            };
            // Branches are ordered from most to fewest fields, so the first match is always the
            // fullest set supplied.
            if (!string.IsNullOrEmpty(targetUrl) &&
                !string.IsNullOrEmpty(cacheRoot) &&
                proxyUrl != null)
            {
                retVal = new
                {
                    url = targetUrl,
                    cacheRoot = cacheRoot,
                    proxy = proxyUrl.ToString()
                };
            }
            else if (!string.IsNullOrEmpty(targetUrl) &&
                     !string.IsNullOrEmpty(cacheRoot))
            {
                retVal = new
                {
                    url = targetUrl,
                    cacheRoot = cacheRoot
                };
            }
            else if (!string.IsNullOrEmpty(targetUrl) &&
                     proxyUrl != null)
            {
                retVal = new
                {
                    url = targetUrl,
                    proxy = proxyUrl.ToString()
                };
            }
            else if (!string.IsNullOrEmpty(targetUrl))
            {
                retVal = new
                {
                    url = targetUrl
                };
            }
            else if (!string.IsNullOrEmpty(cacheRoot) &&
                     proxyUrl != null)
            {
                retVal = new
                {
                    cacheRoot = cacheRoot,
                    proxy = proxyUrl.ToString()
                };

            }
            else if (proxyUrl != null)
            {
                retVal = new
                {
                    proxy = proxyUrl.ToString()
                };
            }
            return retVal;
        }

        /// <summary>
        /// Sends only the proxy key. A null proxyUrl falls through to GetConfig's default, which
        /// sends { cacheRoot = null }.
        /// </summary>
        public void ChangeProxyUrl(Uri proxyUrl)
        {
            log.Debug("ChangeProxyUrl: entering");
            ProcessExecutor.FireAndForget(async () =>
            {
                await mBackend.Execute("changeconfig", GetConfig(null, null, proxyUrl));
            });
            log.Debug("ChangeProxyUrl: exiting");
        }

        public void UploadFolder(string targetFolder, string remotePath)
        {
            log.DebugFormat("UploadFolder: entering with targetFolder={0}, remotePath={1}", targetFolder, remotePath);
            // Fire-and-forget, so this returns before the backend acts, and any result or failure
            // is not seen by the caller.
            ProcessExecutor.FireAndForget(async () =>
            {
                await mBackend.Execute("uploadfolder", new
                {
                    targetFolder = targetFolder,
                    remotePath = remotePath
                });
            });
            log.Debug("UploadFolder: exiting");
        }

        public void UploadFolderCancel()
        {
            log.Debug("UploadFolderCancel: entering");
            // Sends only the command name, with no payload.
            ProcessExecutor.FireAndForget(async () =>
            {
                await mBackend.Execute("canceluploadfolder");
            });
            log.Debug("UploadFolderCancel: exiting");
        }

        /// <summary>
        /// Includes only the folders that are non-empty. When both are empty, the initial object is
        /// sent, with both keys set to empty strings.
        /// </summary>
        public void SetFolder(string sourceFolder, string targetFolder)
        {
            log.DebugFormat("SetFolder: entering with sourceFolder={0}, targetFolder={1}", sourceFolder, targetFolder);

            // Declared dynamic because each branch assigns a different anonymous type to the same
            // variable.
            dynamic data = new
            {
                sourceFolder = "", 
                targetFolder = ""
            };
            if (string.IsNullOrEmpty(sourceFolder) && 
                !string.IsNullOrEmpty(targetFolder))
            {
                data = new
                {
                    targetFolder = targetFolder
                };
            }
            else if (!string.IsNullOrEmpty(sourceFolder) &&
                     string.IsNullOrEmpty(targetFolder))
            {
                data = new
                {
                    sourceFolder = sourceFolder
                };
            }
            else if (!string.IsNullOrEmpty(sourceFolder) &&
                     !string.IsNullOrEmpty(targetFolder))
            {
                data = new
                {
                    sourceFolder = sourceFolder,
                    targetFolder = targetFolder
                };
            }

            ProcessExecutor.FireAndForget(async () =>
            {
                await mBackend.Execute("setfolder", data);
            });
            log.Debug("SetFolder: exiting");
        }

        public void HandleOpenWeb(string path)
        {
            log.DebugFormat("HandleOpenWeb: entering with path={0}", path);
            ProcessExecutor.FireAndForget(async () =>
            {
                // Sent through SendEvent rather than Execute, with the path as the only field.
                await mBackend.SendEvent("viewonweb", new
                {
                    path = path
                });
            });
        }

        public void HandleMoreInfo(string path)
        {
            log.DebugFormat("HandleMoreInfo: entering with path={0}", path);
            ProcessExecutor.FireAndForget(async () =>
            {
                await mBackend.SendEvent("moreinfo", new
                {
                    path = path
                });
            });
        }

        public void HandleAssetUrl(string url)
        {
            log.DebugFormat("HandleAssetUrl: entering with url={0}", url);
            ProcessExecutor.FireAndForget(async () =>
            {
                // Passes the URL on as is, without checking it here.
                await mBackend.Execute("handleasseturl", new
                {
                    url = url
                });
            });
            log.Debug("HandleAssetUrl: exiting");
        }

        /// <summary>
        /// The name is built from the drive letter, for example 'Z' gives "Z:". Size and free space
        /// are measured on the drive holding mBackend.ProxyRoot, not by looking up the letter.
        /// </summary>
        public void Mounted(char mountedDrive)
        {
            log.DebugFormat("Mounted: entering with mountedDrive={0}", mountedDrive);
            ProcessExecutor.FireAndForget(async () =>
            {
                await mBackend.SendEvent("mounted", new
                {
                    name = mountedDrive + ":",
                    size = ApplicationHandler.GetTotalDriveSpace(mBackend.ProxyRoot),
                    free = ApplicationHandler.GetFreeDriveSpace(mBackend.ProxyRoot)
                });
            });
            log.Debug("Mounted: exiting");
        }

        /// <summary>
        /// Turns each cookie into an ExpandoObject so it can be serialized with dynamic keys.
        /// Optional fields are added only when present, and the result array has the same length
        /// and order as the collection.
        /// </summary>
        private ExpandoObject[] GetCookies(CookieCollection cookieCollection)
        {
            ExpandoObject[] cookies = new ExpandoObject[cookieCollection.Count];
            for (int i = 0; i < cookieCollection.Count; i++)
            {
                var cookie = cookieCollection[i];
                dynamic obj = new ExpandoObject();
                obj.key = cookie.Name;
                obj.value = cookie.Value;

                // The expiry is included for cookies flagged expired or expiring later than now.
                // Cookies with no expiry set (DateTime.MinValue and not flagged expired) get no
                // expires key. The "O" format gives a round-trip ISO 8601 timestamp.
                if (cookie.Expired || cookie.Expires > DateTime.Now)
                {
                    obj.expires = cookie.Expires.ToString("O");
                }
                if (!string.IsNullOrEmpty(cookie.Domain))
                {
                    obj.domain = cookie.Domain;
                }
                if (!string.IsNullOrEmpty(cookie.Path))
                {
                    obj.path = cookie.Path;
                }
                
                // The flags are sent as 1 or 0 rather than booleans.
                obj.secure = cookie.Secure ? 1 : 0;
                obj.httpOnly = cookie.HttpOnly ? 1 : 0;

                cookies[i] = obj;
            }
            return cookies;
        }

        /// <summary>
        /// The cookies argument must be non-null, because its Count is read in the first log line.
        /// The login state comes back later through the backend's "loggedin" or "unauthorized"
        /// events.
        /// </summary>
        public void CheckLoggedIn(string targetUrl, string loadedUrl, string userAgent, CookieCollection cookies, Uri proxy)
        {
            log.DebugFormat("CheckLoggedIn: entering with targetUrl={0}, loadedUrl={1}, cookies={2}, proxy={3}", targetUrl, loadedUrl, cookies.Count, proxy == null ? "null" : proxy.ToString());
            dynamic data = new ExpandoObject();
            data.cookies = GetCookies(cookies);
            data.host = targetUrl;
            data.url = loadedUrl;
            data.userAgent = userAgent;
            // The proxy key is added only when a proxy exists, and it holds the Uri object itself,
            // unlike GetConfig, which sends its string form.
            if (proxy != null)
            {
                data.proxy = proxy;
            }

            ProcessExecutor.FireAndForget(async () =>
            {
                await mBackend.SendEvent("checklogin", data);
            });
        }
    }
}
