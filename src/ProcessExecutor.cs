/*
 * Launches external programs, joining an argument array into one Windows command line, and runs
 * work on thread-pool threads. It also normalizes paths and URLs and sends single-line commands
 * over a named pipe. EscapeArguments builds the argument string for both Execute and
 * ExecuteNoWindow, so every launch applies the same quoting rules. The process and file-existence
 * methods are virtual, so a subclass can replace them. The pipe client connects to
 * WebHandler.CommandPipeName and decodes any reply with WebHandler.WebEncoding.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AemCompanionCommon
{
    public class ProcessExecutor
    {
        //https://blogs.msdn.microsoft.com/twistylittlepassagesallalike/2011/04/23/everyone-quotes-command-line-arguments-the-wrong-way/
 
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ProcessExecutor() { }

        /// <summary>
        /// Queues func on the thread pool and returns at once; nothing here waits for func or
        /// catches what it throws.
        /// </summary>
        public static void FireAndForget(Action func) {
            ThreadPool.QueueUserWorkItem(threadContext =>
            {
                func();
            });
        }

        /// <summary>
        /// toCall runs on the same pool thread only after func's task completes without throwing,
        /// and a null toCall is allowed.
        /// </summary>
        public static void AwaitThenCall(Func<Task> func, Action toCall) {
            // The async lambda runs on a pool thread, where a rethrown exception would end the
            // process; a failure is logged instead, and toCall is skipped.
            ThreadPool.QueueUserWorkItem(async threadContext => {
                try
                {
                    await func();
                } catch (Exception e) {
                    log.Error("Encountered unhandled thread exception", e);
                    return;
                }
                if(toCall != null)
                    toCall();
            });
        }

        private const string kDamRoot = "/content/dam";

        /// <summary>
        /// Turns a slash path into a backslash path without one leading separator: "/a/b" becomes
        /// "a\b" and "/" becomes empty; null, empty or whitespace input comes back unchanged.
        /// </summary>
        public static string ConvertToRelativePath(string path)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                path = path.Replace("/", "\\");
                if (path == "\\")
                {
                    path = "";
                }
                else if (path.StartsWith("\\"))
                {
                    // Only one separator is removed, so "//a" becomes "\a".
                    path = path.Substring(1);
                }
            }

            return path;
        }

        public static string GetUrlHost(string url)
        {
            Uri uri = new Uri(url);
            if (uri.IsDefaultPort)
            {
                return string.Format("{0}{1}{2}", uri.Scheme, Uri.SchemeDelimiter, uri.Host);
            }
            else
            {
                return string.Format("{0}{1}{2}:{3}", uri.Scheme, Uri.SchemeDelimiter, uri.Host, uri.Port);
            }
        }

        /// <summary>
        /// Joins args with single spaces into one command line that the Windows argument parser
        /// splits back into the same strings. A null array yields an empty string, a null element
        /// throws ArgumentNullException, and a NUL, LF or CR throws ArgumentOutOfRangeException.
        /// </summary>
        public static string EscapeArguments(params string[] args)
        {
            log.DebugFormat("EscapeArguments: entering with args: {0}", args == null ? 0 : args.Count());

            /* See http://msdn.microsoft.com/en-us/library/17w5ykft(v=vs.85).aspx for a detailed description
             * of the algorithm for converting an array of arguments into a single string.  The bulk of this
             * code is a C# translation of the sample "C" implementation of the algorithm.*/

            var sb = new StringBuilder();
            var invalidChar = new Regex("[\x00\x0a\x0d]"); // these can not be escaped
            var needsQuotes = new Regex(@"\s|""");         // contains whitespace or a quote character
            var escapeQuote = new Regex(@"(\\*)(""|$)");   // one or more '\' followed with a quote or end of string

            for (int carg = 0; args != null && carg < args.Length; carg++)
            {
                if (args[carg] == null)
                {
                    throw new ArgumentNullException("args[" + carg + "]");
                }
                if (invalidChar.IsMatch(args[carg]))
                {
                    throw new ArgumentOutOfRangeException("args[" + carg + "]");
                }
                // An empty argument becomes "" so it still occupies its position instead of
                // vanishing.
                if (args[carg] == string.Empty)
                {
                    sb.Append("\"\"");
                }
                else if (!needsQuotes.IsMatch(args[carg]))
                {
                    sb.Append(args[carg]);
                }
                else
                {
                    // surround the argument with quotes and
                    // ensure all quotes are appropriately escaped
                    sb.Append('"');
                    // Backslashes are doubled only when they precede a quote or the end, and each
                    // quote gains a backslash: a\"b c becomes "a\\\"b c", while C:\my dir\ becomes
                    // "C:\my dir\\" so the last backslash cannot escape the closing quote.
                    sb.Append(escapeQuote.Replace(args[carg], m =>
                        m.Groups[1].Value + m.Groups[1].Value +
                        (m.Groups[2].Value == "\"" ? "\\\"" : "")
                    ));
                    sb.Append('"');
                }
                // The space goes only between arguments, never after the last one.
                if (carg + 1 < args.Length)
                {
                    sb.Append(' ');
                }
            }

            string result = sb.ToString();
            log.Debug("EscapeArguments: exiting");
            return result;
        }

        public virtual void Execute(string executableName, params string[] arguments)
        {
            log.DebugFormat("Execute: entering with executableName: {0}, arguments: {1}", executableName, arguments.Count());

            // The method does not wait for the program; ?. handles Process.Start returning null
            // when no new process was started, and Dispose only releases the handle.
            Process.Start(executableName, EscapeArguments(arguments))?.Dispose();

            log.Debug("Execute: exiting");
        }

        public string ExecuteNoWindow(string executableName, params string[] arguments)
        {
            return ExecuteNoWindow(executableName, false, arguments);
        }

        /// <summary>
        /// Runs the program hidden and returns its standard error flattened to one line. With
        /// runAsAdministrator, it starts the program through the shell with the runas verb, where
        /// streams cannot be redirected, so it returns an empty string without waiting.
        /// </summary>
        public virtual string ExecuteNoWindow(string executableName, bool runAsAdministrator, params string[] arguments)
        {
            log.DebugFormat("ExecuteNoWindow: entering with executableName: {0}, arguments: {1}, runAsAdministrator: {2}", executableName, arguments.Count(), runAsAdministrator);

            Process process = new Process();
            process.StartInfo.FileName = executableName;
            process.StartInfo.Arguments = EscapeArguments(arguments);
            process.StartInfo.UseShellExecute = runAsAdministrator;

            if (runAsAdministrator)
            {
                process.StartInfo.Verb = "runas";
            } else
            {
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
            }

            process.Start();

            string standardError = "";
            if (!runAsAdministrator)
            {
                // Standard output is drained asynchronously and discarded because no
                // OutputDataReceived handler is attached, so the child cannot stall on a full
                // stdout pipe while ReadToEnd waits for stderr to close.
                process.BeginOutputReadLine();
                standardError = process.StandardError.ReadToEnd();
                // Each line break becomes one space, so "a\r\nb\n" becomes "a b ".
                standardError = standardError.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");
            }
            process.Dispose();
                

            log.DebugFormat("ExecuteNoWindow: exiting with {0}", standardError);
            return standardError;
        }

        

        public virtual bool FileExists(string filePath)
        {
            log.DebugFormat("FileExists: entering with filePath: {0}", filePath);
            return File.Exists(filePath);
        }

        public virtual bool DirectoryExists(string directoryPath)
        {
            return Directory.Exists(directoryPath);
        }

        #region Pipe Handling

        /// <summary>
        /// Sends "command arg" as one line to the local pipe server. Connect throws if no server
        /// accepts within 2000 ms. With read set, the method returns whatever a single Read
        /// delivers, at most 1024 bytes.
        /// </summary>
        public static string WriteToPipe(string command, string arg, bool read = false)
        {
            log.DebugFormat("WriteToPipe: entering with command {0}, read {1}", command, read);

            string result = "";

            using (NamedPipeClientStream pipeStream = new NamedPipeClientStream(WebHandler.CommandPipeName))
            {
                pipeStream.Connect(2000);
                StreamWriter sw = new StreamWriter(pipeStream);
                sw.WriteLine(string.Format("{0} {1}", command, arg));
                // Flush is needed because the writer buffers, so without it the server would not
                // see the line before the Read below.
                sw.Flush();

                if (read)
                {
                    byte[] pipeBuffer = new byte[1024];
                    int bytesRead = pipeStream.Read(pipeBuffer, 0, pipeBuffer.Length);
                    result = WebHandler.WebEncoding.GetString(pipeBuffer, 0, bytesRead);
                }
            }

            return result;
        }

        #endregion Pipe Handling
    }
}
