using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Xunit;

// The library keeps process-wide state (Proxy's static properties, the registry, environment
// variables), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AemCompanionCommon.Tests
{
    static class Support
    {
        static readonly MemoryAppender sLog = new MemoryAppender();

        static Support()
        {
            BasicConfigurator.Configure(sLog);
        }

        public static string TempDir()
        {
            string path = Path.Combine(Path.GetTempPath(), "aemtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Waits for a log line that contains the text, and gives it.
        /// </summary>
        public static LoggingEvent WaitForLog(string text)
        {
            for (int i = 0; i < 200; i++)
            {
                LoggingEvent found = sLog.GetEvents().FirstOrDefault(e => e.RenderedMessage.Contains(text));
                if (found != null)
                    return found;
                Thread.Sleep(50);
            }
            throw new TimeoutException("no log line with " + text);
        }
    }
}
