/*
 * Serves one client of a named pipe: the constructor starts an asynchronous wait, and OnConnected
 * completes it, raises newServerInstanceEvent and starts Communication on a task. Communication
 * reads text lines and passes each to newRequestEvent subscribers in a PipeMsgEventArgs. Any
 * non-empty Response they set is written back as UTF-8. Dispose sets disposeFlag before closing
 * the stream, so a wait callback that runs after disposal returns early.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// ReSharper disable InconsistentNaming

namespace AemCompanionCommon
{
	public class NamedPipeServerInstance : IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private NamedPipeServerStream server;
		private bool disposeFlag;

		/// <summary>
		/// Communication Task will be started after new server instance gets attached and communication gets started
		/// </summary>
		public Task TaskCommunication { get; private set; }

		/// <summary>
		/// Starting with an empty delegate lets the handler be invoked with no subscribers and no
		/// null check.
		/// </summary>
		private EventHandler newServerInstanceHandler = delegate { };
		public event EventHandler newServerInstanceEvent { add { newServerInstanceHandler += value; } remove { newServerInstanceHandler -= value; } }

		private EventHandler<PipeMsgEventArgs> newRequestHandler = delegate { };
		public event EventHandler<PipeMsgEventArgs> newRequestEvent { add { newRequestHandler += value; } remove { newRequestHandler -= value; } }

		public NamedPipeServerInstance(string pipeName, int maxNumberOfServerInstances, PipeTransmissionMode transmissionMode = PipeTransmissionMode.Message)
		{
			server = new NamedPipeServerStream(
				pipeName,
				PipeDirection.InOut,
				maxNumberOfServerInstances,
				transmissionMode,
				PipeOptions.Asynchronous);

			server.BeginWaitForConnection(OnConnected, null);
		}

		public void Dispose()
		{
			disposeFlag = true;
			server.Dispose();
		}

		private void OnConnected(IAsyncResult result)
		{
			log.DebugFormat("server instance received connection, disposeFlag={0}", disposeFlag);

			if (disposeFlag)
			{
				return;
			}

			// This is reached only when not disposed, so the wait is ended on a live stream.
			server.EndWaitForConnection(result);

			newServerInstanceHandler(this, EventArgs.Empty);

			TaskCommunication = Task.Factory.StartNew(Communication);
		}

		private void Communication()
		{
			// Disposing the reader also disposes the pipe stream once the loop ends.
			using (var sr = new StreamReader(server))
			{
				// The loop ends when the client closes its end.
				while (!sr.EndOfStream)
				{
					var line = sr.ReadLine();
					log.DebugFormat("read line from stream: {0}", line);

					if (line == null)
					{
						continue;
					}

					var args = new PipeMsgEventArgs(line);
					newRequestHandler(this, args);
					var response = args.Response;

					// A null or empty response writes nothing back.
					if (string.IsNullOrEmpty(response))
					{
						continue;
					}

					// The response goes out without an added newline.
					var responseBuffer = Encoding.UTF8.GetBytes(response);
					server.Write(responseBuffer, 0, responseBuffer.Count());
				}
			}
		}
	}
}
