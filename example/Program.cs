/*
 * Parses three arguments (server URL, backend port, backend root), starts the backend through
 * Proxy and prints each event it raises as a "name: JSON" line. Every event handler runs through
 * InvokeThreadSafe, which this class serialises with one lock. A thread-pool timer polls the
 * server's change notices for a random id at the same time. When Enter is pressed or input ends,
 * Main disposes the timer, asks the proxy to stop and blocks on a ManualResetEvent that only the
 * OnStopped handler sets.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using AemCompanionCommon;
using log4net;
using log4net.Config;
using Newtonsoft.Json;

namespace AemCompanionExample
{
    /// <summary>
    /// Uses the library as the desktop application does: starts the backend through Proxy,
    /// checks the login with the browser's cookies once it is ready, prints the Proxy's events
    /// and polls the server for change notices, until Enter or the end of input.
    /// Arguments: the server's URL, the backend's port and the backend's root folder.
    /// </summary>
    class Program : IThreadSafeControl
    {
        /// <summary>
        /// The logger is named after the declaring type, Program, found by reflection.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Passed to CheckLoggedIn as the user agent for the login check.
        /// </summary>
        const string kUserAgent = "AemCompanionExample/1.0";
        /// <summary>
        /// Timer period in milliseconds, so one poll every 5 seconds.
        /// </summary>
        const int kPollInterval = 5000;

        /// <summary>
        /// Main creates only one Program, so every relayed event action takes this same lock.
        /// </summary>
        private readonly object mLock = new object();

        /// <summary>
        /// A console has no GUI thread, so each action runs under a lock, one at a time.
        /// </summary>
        public void InvokeThreadSafe(System.Windows.Forms.MethodInvoker action, bool waitForCompletion)
        {
            // The action runs synchronously on the caller's thread before the call returns, so
            // both values of waitForCompletion are satisfied.
            lock (mLock)
            {
                action();
            }
        }

        static void Print(string name, object args)
        {
            // Example: Print("ready", 8080) writes "ready: 8080"; a string argument comes out in
            // JSON quotes.
            Console.WriteLine("{0}: {1}", name, JsonConvert.SerializeObject(args));
        }

        static int Main(string[] args)
        {
            // Anything other than exactly three arguments prints the usage to standard error and
            // exits with code 1.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: AemCompanionExample.exe <server url> <backend port> <backend root folder>");
                return 1;
            }
            // Sets up log4net with its default console appender, so log lines and printed events
            // share the console.
            BasicConfigurator.Configure();
            log.Debug("Main: entering");

            string server = args[0];
            // A non-numeric port makes int.Parse throw FormatException before anything is started.
            int port = int.Parse(args[1]);
            string root = args[2];
            // Starts unset; only the OnStopped handler sets it, and Main waits on it after calling
            // Stop.
            var stopped = new ManualResetEvent(false);

            Proxy proxy = Proxy.CreateProxy(port, root, "1.0", new { });
            proxy.SetThreadSafeControl(new Program());
            proxy.OnReady += (s, e) =>
            {
                Print("ready", port);
                // Runs once the backend reports ready. The server URL is used for both URL
                // arguments, and the cookies and system proxy settings are read only at this
                // moment.
                proxy.CheckLoggedIn(server, server, kUserAgent, ApplicationHandler.GetCookiesForHost(server), ApplicationHandler.GetSystemProxySettings(server));
            };
            proxy.OnStopped += (s, e) => stopped.Set();
            // The anonymous object's property names become the JSON keys, taken from Proxy's
            // static properties.
            proxy.OnLoggedIn += (s, e) => Print("logged in", new { Proxy.LoggedInUrl, Proxy.ContentPath, Proxy.CachePath });
            proxy.OnUnauthorized += (s, e) => Print("unauthorized", e.GetString("url"));
            proxy.OnStatusChange += (s, e) => Print("status", e.ToString());
            proxy.OnShowMoreInfo += (s, e) => Print("show more info", e);
            proxy.OnCacheSize += (s, e) => Print("cache size", e);
            proxy.OnNotification += (s, e) => Print("notification", e);
            proxy.OnSavePreferences += (s, e) => Print("save preferences", e);
            proxy.OnShowAssetStatus += (s, e) => Print("show asset status", e);
            proxy.OnOpenAsset += (s, e) => Print("open assets", e.GetStringArray("filePaths"));
            proxy.OnProgress += (s, e) => Print("progress", e);
            proxy.OnSync += (s, e) => Print("sync", e);
            proxy.OnGetFolder += (s, e) => Print("get folder", e);
            proxy.OnToggleDialog += (s, e) => Print("toggle dialog", e);
            proxy.OnLogLevelChange += (s, e) => Print("log level change", e);
            // Handlers are attached before this call, and backend logs go to a "logs" folder under
            // the root.
            proxy.Initialize(Path.Combine(root, "logs"), port, root);

            // The id only scopes the notice queue: notices queued for other ids are not returned
            // to this handler.
            Guid id = Guid.NewGuid();
            var notices = new ApplicationHandler(id);
            notices.UpdateHost(server);
            Print("polling notices for id", id);
            // A due time of 0 runs the first poll at once. Later polls run every kPollInterval ms
            // on thread-pool threads, each blocking on .Result until the request finishes.
            var poll = new Timer(state =>
            {
                foreach (AemNotificationResponse response in notices.RequestChanges(server).Result)
                {
                    AemNotification notice = response.Notification;
                    // For removals GetExplorePath gives the parent folder (for example /a for
                    // /a/c); for additions it gives the item's own path.
                    Print("notice", new { notice.Type, notice.Path, notice.UserId, folder = notice.GetExplorePath() });
                }
            }, null, 0, kPollInterval);

            // Returns on Enter, or with null when standard input ends.
            Console.ReadLine();
            // Disposing the timer first stops further ticks before the backend is shut down.
            poll.Dispose();
            proxy.Stop();
            // Blocks until the OnStopped handler sets the event.
            stopped.WaitOne();
            log.Debug("Main: exiting");
            return 0;
        }
    }
}
