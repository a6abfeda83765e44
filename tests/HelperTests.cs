/*
 * Covers the static helpers of ApplicationHandler, WebHandler and ProcessExecutor: proxy lookup
 * from environment variables, size formatting, drive space and a command-pipe round trip. It also
 * covers reading checked-out assets from a folder's info file, URL and path conversions, running
 * programs and argument quoting. Each test builds and cleans up its own state; the proxy test
 * restores the environment variables it overrides.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace AemCompanionCommon.Tests
{
    /// <summary>
    /// Has no fixture or shared fields, so the tests do not depend on one another's order.
    /// </summary>
    public class HelperTests
    {
        [Fact]
        public void FindsSystemProxy()
        {
            // Saves the process-wide values so the finally block can restore them for other tests.
            string proxy = Environment.GetEnvironmentVariable("http_proxy");
            string bypass = Environment.GetEnvironmentVariable("no_proxy");
            Environment.SetEnvironmentVariable("http_proxy", "http://proxy.test:3128");
            Environment.SetEnvironmentVariable("no_proxy", "localhost");
            try
            {
                // A host not listed in no_proxy resolves to the proxy URI, and Uri adds the
                // trailing slash.
                Assert.Equal(new Uri("http://proxy.test:3128/"), ApplicationHandler.GetSystemProxySettings("http://aem.test:4502"));
                // localhost is in no_proxy, so no proxy is returned.
                Assert.Null(ApplicationHandler.GetSystemProxySettings("http://localhost:4502"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("http_proxy", proxy);
                Environment.SetEnvironmentVariable("no_proxy", bypass);
            }
        }

        [Fact]
        public void GivesDriveSpaceAndDisplaySizes()
        {
            Assert.Equal("512 B", ApplicationHandler.GetDisplaySize(512));
            // 1536 bytes is 1.5 KB but shows as "1 KB", so the value is cut to whole units rather
            // than rounded.
            Assert.Equal("1 KB", ApplicationHandler.GetDisplaySize(1536));
            // int.MaxValue, 2147483647 bytes, is just under 2 GB and shows as "1 GB", which again
            // confirms truncation.
            Assert.Equal("1 GB", ApplicationHandler.GetDisplaySize(int.MaxValue));

            // Assumes the temporary folder lies on the root filesystem, so its totals match those
            // of "/".
            var drive = new DriveInfo("/");
            string path = Path.GetTempPath();
            Assert.Equal(drive.TotalSize, ApplicationHandler.GetTotalDriveSpace(path));
            Assert.InRange(ApplicationHandler.GetFreeDriveSpace(path), 1, drive.TotalSize);
            // Compares the available/total ratio to two decimal places, since free space can
            // change between the two reads.
            Assert.Equal((double)drive.AvailableFreeSpace / drive.TotalSize, ApplicationHandler.GetAvailableDriveSpacePercent(path), 2);
        }

        [Fact]
        public void AnswersCommandPipe()
        {
            int instances = 0;
            using (var server = new NamedPipeServerInstance(WebHandler.CommandPipeName, 1, PipeTransmissionMode.Byte))
            {
                server.newServerInstanceEvent += (s, e) => instances++;
                // The server sees the command and the path joined by one space, and answers "true"
                // only for that exact request.
                server.newRequestEvent += (s, e) => e.Response = e.Request == WebHandler.IsMountLocationRequest + " /tmp/a.jpg" ? "true" : "false";
                // WriteToPipe returns the server's response text.
                Assert.Equal("true", ProcessExecutor.WriteToPipe(WebHandler.IsMountLocationRequest, "/tmp/a.jpg", true));
                // Exactly one server-instance event is expected during the exchange.
                Assert.Equal(1, instances);
            }
        }

        [Fact]
        public void ListsCheckedOutAssets()
        {
            string directory = Support.TempDir();
            string cache = Support.TempDir();
            // The cache mirrors the directory's absolute path. Substring(1) drops the leading "/",
            // because Path.Combine would otherwise discard cache; for example /tmp/x under /tmp/y
            // gives /tmp/y/tmp/x/ plus the info file name.
            string info = Path.Combine(cache, directory.Substring(1), Proxy.DIRECTORY_INFO_FILENAME);
            Directory.CreateDirectory(Path.GetDirectoryName(info));
            // Only entries with checkedOut true count; b.jpg has no flag and is skipped.
            File.WriteAllText(info, "{\"path\": \"/a\", \"assets\": [{\"name\": \"a.jpg\", \"checkedOut\": true}, {\"name\": \"b.jpg\"}, {\"name\": \"c.jpg\", \"checkedOut\": true}]}");

            var handler = new WebHandler(new ProcessExecutor());
            Assert.Equal(new[] { "a.jpg", "c.jpg" }, handler.GetCheckedOutAssets(directory, cache));
            // A directory with no info file under the cache gives an empty result.
            Assert.Empty(handler.GetCheckedOutAssets(cache, cache));
        }

        [Fact]
        public void TellsMountLocation()
        {
            // Only a path that starts with the given separator counts; relative, empty and null
            // paths all give false.
            Assert.True(WebHandler.IsMountLocation("/tmp/a.jpg", '/'));
            Assert.False(WebHandler.IsMountLocation("tmp/a.jpg", '/'));
            Assert.False(WebHandler.IsMountLocation("", '/'));
            Assert.False(WebHandler.IsMountLocation(null, '/'));
        }

        [Fact]
        public void ConvertsUrlsAndPaths()
        {
            // Form encoding: a space becomes "+", "/" becomes "%2f" in lower case, and "é" becomes
            // its UTF-8 bytes c3 a9.
            Assert.Equal("a+b%2fc%c3%a9", WebHandler.UrlEncode("a b/cé"));
            Assert.Equal("a b/cé", WebHandler.UrlDecode("a+b%2fc%c3%a9"));
            // The default port 443 is dropped for https, while the non-default 4502 is kept.
            Assert.Equal("https://aem.test", ProcessExecutor.GetUrlHost("https://aem.test:443/content/dam.html"));
            Assert.Equal("http://aem.test:4502", ProcessExecutor.GetUrlHost("http://aem.test:4502/content/dam.html"));
            // The leading "/" is removed and the other slashes become backslashes; "/" alone gives
            // "" and whitespace is left unchanged.
            Assert.Equal("a\\b", ProcessExecutor.ConvertToRelativePath("/a/b"));
            Assert.Equal("", ProcessExecutor.ConvertToRelativePath("/"));
            Assert.Equal("a\\b", ProcessExecutor.ConvertToRelativePath("a/b"));
            Assert.Equal(" ", ProcessExecutor.ConvertToRelativePath(" "));
        }

        [Fact]
        public void GivesContentDamJsonPath()
        {
            // The JSON path keeps everything before content/dam; a URL without content/dam gives
            // the root path.
            Assert.Equal("http://aem.test:4502/content/dam.json", WebHandler.GetContentDamJsonPath(new Uri("http://aem.test:4502/content/dam/")));
            Assert.Equal("http://aem.test:4502/x/content/dam.json", WebHandler.GetContentDamJsonPath(new Uri("http://aem.test:4502/x/content/dam/a/b.jpg")));
            Assert.Equal("http://aem.test:4502/content/dam.json", WebHandler.GetContentDamJsonPath(new Uri("http://aem.test:4502/")));
        }

        [Fact]
        public void RunsPrograms()
        {
            var executor = new ProcessExecutor();
            string directory = Support.TempDir();
            string file = Path.Combine(directory, "a b.txt");
            // Execute may return before touch has run, so the loop polls up to about 5 seconds for
            // the file.
            executor.Execute("touch", file);
            for (int i = 0; i < 100 && !executor.FileExists(file); i++)
                Thread.Sleep(50);
            Assert.True(executor.FileExists(file));
            Assert.True(executor.DirectoryExists(directory));
            Assert.False(executor.DirectoryExists(file));

            // Only standard error is returned, each line followed by a space; "out" went to
            // standard output and is absent. The fourth argument reaches the script as $0 in one
            // piece, with its quotes kept.
            Assert.Equal("one a \"b\" c ", executor.ExecuteNoWindow("sh", "-c", "echo out; echo one >&2; echo \"$0\" >&2", "a \"b\" c"));

            var called = new ManualResetEventSlim();
            ProcessExecutor.FireAndForget(() => called.Set());
            Assert.True(called.Wait(5000));
            called.Reset();
            ProcessExecutor.AwaitThenCall(() => Task.Delay(10), () => called.Set());
            Assert.True(called.Wait(5000));
            called.Reset();
            // The task faults, so the callback must not run within 500 ms.
            ProcessExecutor.AwaitThenCall(() => Task.FromException(new InvalidOperationException()), () => called.Set());
            Assert.False(called.Wait(500));
        }

        [Fact]
        public void QuotesArguments()
        {
            // Arguments with spaces are quoted, and an empty argument becomes "" so it is not
            // lost.
            Assert.Equal("a \"b c\" \"\"", ProcessExecutor.EscapeArguments("a", "b c", ""));
            // Backslashes before a quote are doubled and the quote is escaped. Trailing
            // backslashes inside a quoted argument are doubled, so c:\my dir\ ends as \\".
            Assert.Equal("\"a\\\\\\\"b\" \"c:\\my dir\\\\\"", ProcessExecutor.EscapeArguments("a\\\"b", "c:\\my dir\\"));
            // Without spaces or quotes the argument is passed as it is, trailing backslash
            // included.
            Assert.Equal("c:\\dir\\", ProcessExecutor.EscapeArguments("c:\\dir\\"));
            Assert.Equal("", ProcessExecutor.EscapeArguments(null));
            Assert.Throws<ArgumentNullException>(() => ProcessExecutor.EscapeArguments("a", null));
            // A newline cannot be quoted, so it is rejected with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => ProcessExecutor.EscapeArguments("a\nb"));
        }
    }
}
