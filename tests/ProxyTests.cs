/*
 * Each test instance builds a Proxy with a preferences object, makes itself the thread-safe
 * control and records every event into a blocking queue. The constructor waits for the ready event
 * and for the log line showing the JavaScript side received the preferences. Tests then call Proxy
 * methods and wait for the matching log lines from JavaScript, or POST JSON to the backend's web
 * server and read the events relayed back. Next consumes events in arrival order and drops those
 * with other names, so each test must ask for events in the order they are raised. Dispose stops
 * the proxy and waits for the stopped event before the next test.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Windows.Forms;
using log4net.Core;
using Xunit;

namespace AemCompanionCommon.Tests
{
    /// <summary>
    /// Starts the backend (the stand-ins EdgeJs and init_proxy.js) through Proxy as the
    /// application does, and stops it after each test.
    /// </summary>
    public class ProxyTests : IDisposable, IThreadSafeControl
    {
        /// <summary>
        /// Event handlers add to this queue, possibly from backend threads, and Next takes from it
        /// on the test thread.
        /// </summary>
        readonly BlockingCollection<Tuple<string, object>> mEvents = new BlockingCollection<Tuple<string, object>>();
        readonly Proxy mProxy;
        readonly string mRoot = Support.TempDir();
        readonly int mPort = Support.FreePort();

        public ProxyTests()
        {
            // Port 0 and a null root are given here; the real port and root reach the backend
            // through Initialize below.
            mProxy = Proxy.CreateProxy(0, null, "1.0", new { autoOpen = true, port = mPort });
            mProxy.SetThreadSafeControl(this);
            mProxy.OnReady += (s, e) => Record("ready", e);
            mProxy.OnStopped += (s, e) => Record("stopped", e);
            mProxy.OnLoggedIn += (s, e) => Record("loggedin", e);
            mProxy.OnUnauthorized += (s, e) => Record("unauthorized", e);
            mProxy.OnStatusChange += (s, e) => Record("status", e);
            mProxy.OnNotification += (s, e) => Record("notification", e);
            mProxy.OnCacheSize += (s, e) => Record("cachesize", e);
            mProxy.OnSavePreferences += (s, e) => Record("savePreferences", e);
            mProxy.OnShowAssetStatus += (s, e) => Record("showassetstatus", e);
            mProxy.OnOpenAsset += (s, e) => Record("openassets", e);
            mProxy.OnProgress += (s, e) => Record("progress", e);
            mProxy.OnSync += (s, e) => Record("sync", e);
            mProxy.OnGetFolder += (s, e) => Record("getfolder", e);
            mProxy.OnToggleDialog += (s, e) => Record("toggledialog", e);
            mProxy.OnLogLevelChange += (s, e) => Record("loglevel", e);
            // Passed as a literal string; nothing in this test expands %TEMP%.
            mProxy.Initialize("%TEMP%\\logs", mPort, mRoot);
            // Blocks until the backend reports ready, or throws TimeoutException.
            Next<EventArgs>("ready");
            // The preferences are serialised exactly as the JSON helper would write them, so the
            // log line matches byte for byte.
            Support.WaitForLog("[JS]: preferences " + Json(new { autoOpen = true, port = mPort }));
        }

        void IThreadSafeControl.InvokeThreadSafe(MethodInvoker action, bool waitForCompletion)
        {
            // Runs the action at once on the raising thread, so each event is queued before the
            // raise call returns.
            action();
        }

        void Record(string name, object args)
        {
            mEvents.Add(Tuple.Create(name, args));
        }

        /// <summary>
        /// Gives the next event of that name, skipping others.
        /// </summary>
        T Next<T>(string name)
        {
            Tuple<string, object> item;
            // Each TryTake waits up to 10 seconds, and the wait restarts after every skipped
            // event. A skipped event is lost, so a later Next for its name will not see it.
            while (mEvents.TryTake(out item, 10000))
            {
                if (item.Item1 == name)
                    return (T)item.Item2;
            }
            throw new TimeoutException("no " + name + " event");
        }

        static string Json(object value)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(value);
        }

        void Raise(string handler, string json)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // POSTs to WebserverUrl plus "/" plus the handler name, for example "/onProgress",
                // with a JSON content type.
                client.UploadString(Proxy.WebserverUrl + "/" + handler, json);
            }
        }

        public void Dispose()
        {
            mProxy.Stop();
            // Waits for the stopped event so the next test's proxy starts only after this backend
            // has shut down.
            Next<EventArgs>("stopped");
        }

        [Fact]
        public void StartsAndStops()
        {
            LoggingEvent init = Support.WaitForLog("[JS]: init {\"port\":" + mPort);
            Assert.Equal(Level.Info, init.Level);
            // The root is checked as a JSON string, so escaped characters in the temporary path
            // still match.
            Assert.Contains("\"root\":" + Json(mRoot), init.RenderedMessage);
        }

        [Fact]
        public void ChecksLogin()
        {
            mProxy.ChangeCacheRoot(mRoot + "/cache");
            // Waits for the JavaScript side to log the new cacheRoot before checking the login.
            Support.WaitForLog("[JS]: changeconfig " + Json(new { cacheRoot = mRoot + "/cache" }));

            var cookies = new CookieCollection { new Cookie("login-token", "abc", "/", "localhost") };
            mProxy.CheckLoggedIn("http://localhost:4502", "http://localhost:4502/start", "agent", cookies, null);
            // A Connecting status is expected before loggedin; once it arrives, Proxy's static
            // properties hold the URL, the content root and the cache root set above.
            Assert.Equal(ApplicationHandler.ApplicationStatus.Connecting, Next<ApplicationHandler.ApplicationStatus>("status"));
            Assert.Equal("http://localhost:4502", Next<BackendEventArgs>("loggedin").GetString("url"));
            Assert.Equal("http://localhost:4502", Proxy.LoggedInUrl);
            Assert.Equal(mRoot, Proxy.ContentPath);
            Assert.Equal(mRoot + "/cache", Proxy.CachePath);

            mProxy.CheckLoggedIn("http://localhost:4503", "http://localhost:4503/start", "agent", new CookieCollection(), null);
            // Checking with no cookies gives unauthorized for that URL instead of loggedin.
            Assert.Equal("http://localhost:4503", Next<BackendEventArgs>("unauthorized").GetString("url"));
        }

        [Fact]
        public void SendsCommands()
        {
            mProxy.ChangeProxyUrl(new Uri("http://proxy.test:3128"));
            // Uri normalisation adds the trailing slash that the logged JSON shows.
            Support.WaitForLog("[JS]: changeconfig {\"proxy\":\"http://proxy.test:3128/\"}");
            mProxy.UploadFolder(mRoot, "/content/dam/up");
            Support.WaitForLog("[JS]: uploadfolder " + Json(new { targetFolder = mRoot, remotePath = "/content/dam/up" }));
            // A null folder is left out of the message rather than sent as null.
            mProxy.SetFolder(mRoot, null);
            Support.WaitForLog("[JS]: setfolder " + Json(new { sourceFolder = mRoot }));
            mProxy.SetFolder(null, mRoot);
            Support.WaitForLog("[JS]: setfolder " + Json(new { targetFolder = mRoot }));
            mProxy.SetFolder(mRoot, mRoot + "/b");
            Support.WaitForLog("[JS]: setfolder " + Json(new { sourceFolder = mRoot, targetFolder = mRoot + "/b" }));
            mProxy.Mounted('Z');
            // The drive letter is sent with a colon, and the size equals the total drive space of
            // the root.
            Support.WaitForLog("[JS]: mounted {\"name\":\"Z:\",\"size\":" + ApplicationHandler.GetTotalDriveSpace(mRoot));
        }

        [Fact]
        public void RelaysTransferEvents()
        {
            Raise("onProgress", "{\"index\": 2, \"total\": 5, \"name\": \"a.jpg\"}");
            ProgressEventArgs progress = Next<ProgressEventArgs>("progress");
            Assert.Equal(new object[] { 2, 5, "a.jpg", false }, new object[] { progress.CurrentIndex, progress.Total, progress.CurrentName, progress.Done });
            // Fields absent from the body take defaults, so only done is set here.
            Raise("onProgress", "{\"done\": true}");
            Assert.True(Next<ProgressEventArgs>("progress").Done);

            Raise("onSync", "{\"event\": \"modify\", \"file\": \"a.jpg\", \"files\": [\"a.jpg\", \"b.jpg\"]}");
            SyncEventArgs sync = Next<SyncEventArgs>("sync");
            // The body has no "method", so Method defaults to an empty string.
            Assert.Equal(new[] { "modify", "a.jpg", "" }, new[] { sync.Event, sync.File, sync.Method });
            Assert.Equal(new[] { "a.jpg", "b.jpg" }, sync.Files);

            Raise("onToggleDialog", "{\"name\": \"preferences\", \"show\": true}");
            ToggleDialogEventArgs dialog = Next<ToggleDialogEventArgs>("toggledialog");
            Assert.Equal("preferences", dialog.DialogName);
            Assert.True(dialog.ShowDialog);

            Raise("onLogLevelChange", "{\"config\": \"<log4net/>\", \"level\": \"DEBUG\"}");
            ChangeLogLevelEventArgs level = Next<ChangeLogLevelEventArgs>("loglevel");
            // The body has no file path, so FilePath defaults to an empty string.
            Assert.Equal(new[] { "<log4net/>", "DEBUG", "" }, new[] { level.Config, level.Level, level.FilePath });

            // The body is a bare JSON true, which sets IsTarget.
            Raise("onGetFolder", "true");
            Assert.True(Next<GetFolderEventArgs>("getfolder").IsTarget);
        }

        [Fact]
        public void RelaysBackendEvents()
        {
            // The web server URL is built from the loopback address and the port given in the
            // preferences.
            Assert.Equal("http://127.0.0.1:" + mPort, Proxy.WebserverUrl);

            Raise("onEvent", "{\"event\": \"openassets\", \"data\": {\"filePaths\": [\"/a.jpg\", \"/b.jpg\"]}}");
            Assert.Equal(new[] { "/a.jpg", "/b.jpg" }, Next<BackendEventArgs>("openassets").GetStringArray("filePaths"));

            Raise("onEvent", "{\"event\": \"networkloss\", \"data\": {}}");
            // networkloss must raise the Connecting status before the notification event; in the
            // reverse order Next("status") would drop the notification.
            Assert.Equal(ApplicationHandler.ApplicationStatus.Connecting, Next<ApplicationHandler.ApplicationStatus>("status"));
            Assert.Equal(BackendEventArgs.kNetworkLoss, Next<BackendEventArgs>("notification").EventName);
            Raise("onEvent", "{\"event\": \"transferstart\", \"data\": {}}");
            // transferstart and transferend move the status to Transferring and then back to Idle.
            Assert.Equal(ApplicationHandler.ApplicationStatus.Transferring, Next<ApplicationHandler.ApplicationStatus>("status"));
            Raise("onEvent", "{\"event\": \"transferend\", \"data\": {}}");
            Assert.Equal(ApplicationHandler.ApplicationStatus.Idle, Next<ApplicationHandler.ApplicationStatus>("status"));

            Raise("onEvent", "{\"event\": \"savePreferences\", \"data\": {\"autoOpen\": false}}");
            Assert.False(Next<BackendEventArgs>("savePreferences").GetBool("autoOpen"));
            Raise("onEvent", "{\"event\": \"showassetstatus\", \"data\": {}}");
            Next<EventArgs>("showassetstatus");
            Raise("onEvent", "{\"event\": \"cachesize\", \"data\": {\"size\": 1024}}");
            // The JSON number 1024 is read back as an int through GetInt.
            Assert.Equal(1024, Next<BackendEventArgs>("cachesize").GetInt("size"));
        }
    }
}
