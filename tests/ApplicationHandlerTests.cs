/*
 * Every test gets a fresh instance, and the constructor prepares it. It writes a Netscape-format
 * cookie file, points WININET_COOKIE_FILE at it and starts the Node.js asset server on a free
 * port. It then waits until that port accepts TCP connections. The tests read cookies through
 * ApplicationHandler, queue notices by POSTing to the server and read them back with
 * RequestChanges, and check how AemNotification parses types and paths. Dispose clears the
 * process-wide environment variable and kills the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace AemCompanionCommon.Tests
{
    /// <summary>
    /// Runs against the stand-ins of WinINet's cookie store (libwininet.so, reading the cookie
    /// file named by WININET_COOKIE_FILE) and of the asset server (asset-server/server.js).
    /// </summary>
    public class ApplicationHandlerTests : IDisposable
    {
        /// <summary>
        /// Each instance gets its own temporary directory, so tests do not share a cookie file.
        /// </summary>
        readonly string mCookieFile = Path.Combine(Support.TempDir(), "cookies.txt");
        readonly int mPort = Support.FreePort();
        readonly Process mServer;

        public ApplicationHandlerTests()
        {
            // Environment variables are process-wide; Dispose clears this again.
            Environment.SetEnvironmentVariable("WININET_COOKIE_FILE", mCookieFile);
            // Fields are domain, subdomain flag, path, secure flag, expiry (0 is a session
            // cookie), name and value. The "#HttpOnly_" prefix marks an HttpOnly cookie rather
            // than a comment line.
            File.WriteAllLines(mCookieFile, new[] {
                "# Netscape HTTP Cookie File",
                "localhost\tFALSE\t/\tFALSE\t0\tlogin-token\tabc",
                "#HttpOnly_localhost\tFALSE\t/\tFALSE\t0\tsession\txyz",
                "localhost\tFALSE\t/private\tFALSE\t0\tprivate\t1",
                "other.test\tFALSE\t/\tFALSE\t0\tother\t2" });
            // The script path is relative, so the tests must run from the folder that contains
            // asset-server.
            mServer = Process.Start(new ProcessStartInfo("node", "asset-server/server.js " + mPort) { UseShellExecute = false });
            // Waits at most 100 × 50 ms, about 5 seconds. If the server never listens, the loop
            // ends quietly and the first request of the test fails instead.
            for (int i = 0; i < 100 && !Listening(); i++)
                Thread.Sleep(50);
        }

        bool Listening()
        {
            try
            {
                // The connection is opened and closed at once; a refused connection raises
                // SocketException.
                new System.Net.Sockets.TcpClient("127.0.0.1", mPort).Close();
                return true;
            }
            catch (System.Net.Sockets.SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WININET_COOKIE_FILE", null);
            // Kills the Node.js process so the next test's server does not share its queue.
            mServer.Kill();
        }

        /// <summary>
        /// Formats the JSON body by hand; the doubled braces in the format string produce literal
        /// braces.
        /// </summary>
        void Queue(Guid id, string type, string path)
        {
            using (var client = new WebClient())
            {
                client.UploadString(string.Format("http://127.0.0.1:{0}/content/dam.companion.notification.json?id={1}", mPort, id),
                    string.Format("{{\"type\": \"{0}\", \"path\": \"{1}\", \"userId\": \"admin\"}}", type, path));
            }
        }

        [Fact]
        public void ReadsBrowserCookies()
        {
            // Only the two root-path localhost cookies are expected, in file order and including
            // the HttpOnly one. The /private cookie and the other.test cookie are left out.
            CookieCollection cookies = ApplicationHandler.GetCookiesForHost("http://localhost:4502");
            Assert.Equal(new[] { "login-token=abc", "session=xyz" }, cookies.Cast<Cookie>().Select(c => c.Name + "=" + c.Value));
            // An unknown host and a null host both give an empty collection, not an exception.
            Assert.Empty(ApplicationHandler.GetCookiesForHost("http://nobody.test"));
            Assert.Empty(ApplicationHandler.GetCookiesForHost(null));

            // Two names of 70,000+ characters check that very long cookie names come back whole
            // and in order.
            string name = new string('n', 70000);
            File.AppendAllLines(mCookieFile, new[] { "big.test\tFALSE\t/\tFALSE\t0\t" + name + "1\ta", "big.test\tFALSE\t/\tFALSE\t0\t" + name + "2\tb" });
            Assert.Equal(new[] { name + "1=a", name + "2=b" }, ApplicationHandler.GetCookies(new Uri("http://big.test/")).Cast<Cookie>().Select(c => c.Name + "=" + c.Value));
        }

        [Fact]
        public async Task PollsChangeNotices()
        {
            // Two notices go to this handler's id and one to another id, which must not be
            // returned.
            Guid id = Guid.NewGuid();
            Queue(id, "asset-added", "/content/dam/a/b.jpg");
            Queue(id, "folder-removed", "/content/dam/a/c");
            Queue(Guid.NewGuid(), "asset-added", "/content/dam/other.jpg");

            var handler = new ApplicationHandler(id);
            handler.UpdateHost("http://localhost:" + mPort);
            // Notices come back in queue order with the /content/dam prefix removed. A removed
            // folder explores to its parent (/a/c gives /a), while an added asset explores to
            // itself.
            AemNotificationResponse[] responses = await handler.RequestChanges(null);
            Assert.Equal(new[] { "asset-added /a/b.jpg admin /a/b.jpg", "folder-removed /a/c admin /a" },
                responses.Select(r => string.Join(" ", r.Notification.Type, r.Notification.Path, r.Notification.UserId, r.Notification.GetExplorePath())));
            Assert.Equal("/a/c was removed by admin", responses[1].ToString());
            // The first request drained the queue, so a second request returns nothing.
            Assert.Empty(await handler.RequestChanges(null));

            Queue(id, "asset-added", "/content/dam/a/d.jpg");
            // With the cookie file variable cleared, no notice is expected back, even though one
            // is queued.
            Environment.SetEnvironmentVariable("WININET_COOKIE_FILE", null);
            Assert.Empty(await handler.RequestChanges(null));
        }

        [Fact]
        public void ReadsNotices()
        {
            // In both format strings, {0} receives the path and {1} the user id.
            var notification = new AemNotification("{0} added by {1}", "{0} removed by {1}") { Path = "/content/dam/a/b.jpg", UserId = "admin" };
            // Type matching is case-sensitive: "Asset-Added" and null both map to Unknown.
            string[] types = { "folder-created", "folder-removed", "asset-added", "asset-removed", "Asset-Added", null };
            Assert.Equal(
                new[] { AemNotification.AemNotificationType.FolderCreated, AemNotification.AemNotificationType.FolderRemoved, AemNotification.AemNotificationType.AssetAdded, AemNotification.AemNotificationType.AssetRemoved, AemNotification.AemNotificationType.Unknown, AemNotification.AemNotificationType.Unknown },
                types.Select(t => { notification.Type = t; return notification.GetNotificationType(); }).ToArray());

            notification.Type = "asset-added";
            Assert.Equal("/a/b.jpg", notification.GetExplorePath());
            Assert.Equal("/a/b.jpg added by admin", notification.ToString());
            notification.Type = "asset-removed";
            // For a removed asset the explore path is the parent folder, /a for /a/b.jpg.
            Assert.Equal("/a", notification.GetExplorePath());
            Assert.Equal("/a/b.jpg removed by admin", new AemNotificationResponse { Notification = notification }.ToString());
            notification.Type = "unknown";
            // An unrecognised type makes ToString fall back to the type's full name.
            Assert.Equal(typeof(AemNotification).FullName, notification.ToString());

            // Setting exactly "/content/dam" leaves the previous Path unchanged. A path that does
            // not start with the prefix, like "/content/da", leaves Path null.
            notification.Path = "/content/dam";
            Assert.Equal("/a/b.jpg", notification.Path);
            Assert.Null(new AemNotification("", "") { Path = "/content/da" }.Path);

            // Only "timeout" maps to Timeout; any other string gives Unknown, and an unset reason
            // gives None.
            Assert.Equal(AemNotificationResponse.AemNotificationResponseReason.Timeout, new AemNotificationResponse { Reason = "timeout" }.GetReason());
            Assert.Equal(AemNotificationResponse.AemNotificationResponseReason.Unknown, new AemNotificationResponse { Reason = "error" }.GetReason());
            Assert.Equal(AemNotificationResponse.AemNotificationResponseReason.None, new AemNotificationResponse().GetReason());
        }
    }
}
