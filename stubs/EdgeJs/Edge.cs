// STAND-IN for the EdgeJs package (Edge.js), which hosts Node.js inside the .NET process through
// a Windows-only node.dll and is served by no package registry reached here. It keeps only the
// member the library calls, Edge.Func, and does the real work in one Node.js child process (node
// on PATH) kept for the life of the program: edge/host.js beside this assembly runs the code,
// and both sides exchange JSON lines over the child's stdin and stdout.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EdgeJs
{
    /// <summary>
    /// Compiles JavaScript into .NET functions, as Edge.js does.
    /// </summary>
    public class Edge
    {
        private static readonly object sLock = new object();
        private static readonly ConcurrentDictionary<int, TaskCompletionSource<object>> sPending = new ConcurrentDictionary<int, TaskCompletionSource<object>>();
        private static readonly ConcurrentDictionary<int, Func<object, Task<object>>> sCallbacks = new ConcurrentDictionary<int, Func<object, Task<object>>>();
        private static readonly JsonSerializerSettings sSettings = new JsonSerializerSettings
        {
            Converters = { new FuncConverter() },
            StringEscapeHandling = StringEscapeHandling.EscapeNonAscii
        };
        private static StreamWriter sInput;
        private static int sNextId;

        /// <summary>
        /// The code is the body of a function that returns a JavaScript function (input,
        /// callback); calling the result passes the input and completes with what callback(error,
        /// result) gives, and an error faults the task.
        /// </summary>
        public static Func<object, Task<object>> Func(string code)
        {
            int func = (int)Send("compile", 0, code).GetAwaiter().GetResult();
            return input => Send("call", func, input);
        }

        private static Task<object> Send(string type, int func, object input)
        {
            var result = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            int id = Interlocked.Increment(ref sNextId);
            sPending[id] = result;
            Write(new { type = type, id = id, func = func, input = input });
            return result.Task;
        }

        private static void Write(object message)
        {
            lock (sLock)
            {
                if (sInput == null)
                {
                    string host = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Edge).Assembly.CodeBase).LocalPath), "edge", "host.js");
                    Process node = Process.Start(new ProcessStartInfo("node", "\"" + host + "\"")
                    {
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        StandardOutputEncoding = new UTF8Encoding(false)
                    });
                    sInput = new StreamWriter(node.StandardInput.BaseStream, new UTF8Encoding(false));
                    new Thread(() => Read(node.StandardOutput)) { IsBackground = true }.Start();
                }
                sInput.WriteLine(JsonConvert.SerializeObject(message, sSettings));
                sInput.Flush();
            }
        }

        /// <summary>
        /// Completes the calls that Node.js answers and runs the .NET functions it calls.
        /// </summary>
        private static void Read(StreamReader output)
        {
            string line;
            while ((line = output.ReadLine()) != null)
            {
                JObject message = JObject.Load(new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None });
                int id = (int)message["id"];
                string error = (string)message["error"];
                object value = ToClr(message["result"] ?? message["input"]);
                if ((string)message["type"] == "invoke")
                {
                    Func<object, Task<object>> callback = sCallbacks[(int)message["func"]];
                    Task.Run(async () =>
                    {
                        try
                        {
                            Write(new { type = "return", id = id, result = await callback(value) });
                        }
                        catch (Exception e)
                        {
                            Write(new { type = "return", id = id, error = e.Message });
                        }
                    });
                }
                else if (sPending.TryRemove(id, out TaskCompletionSource<object> pending))
                {
                    if (error != null)
                        pending.SetException(new Exception(error));
                    else
                        pending.SetResult(value);
                }
            }
            foreach (int id in sPending.Keys)
            {
                if (sPending.TryRemove(id, out TaskCompletionSource<object> pending))
                    pending.SetException(new IOException("Node.js has exited"));
            }
        }

        /// <summary>
        /// Gives JavaScript values the shapes Edge gives them: objects as ExpandoObject, arrays
        /// as object[], whole numbers as int and other numbers as double.
        /// </summary>
        private static object ToClr(JToken token)
        {
            switch (token == null ? JTokenType.Null : token.Type)
            {
                case JTokenType.Object:
                    IDictionary<string, object> expando = new ExpandoObject();
                    foreach (var property in (JObject)token)
                        expando[property.Key] = ToClr(property.Value);
                    return expando;
                case JTokenType.Array:
                    return token.Select(ToClr).ToArray();
                case JTokenType.Integer:
                    long number = (long)token;
                    return number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : (double)number;
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }

        /// <summary>
        /// Hands a .NET function to JavaScript as {"$func": id}; host.js turns it into a function
        /// (data, callback) that calls back into .NET.
        /// </summary>
        private class FuncConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return typeof(Func<object, Task<object>>).IsAssignableFrom(objectType);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                int id = Interlocked.Increment(ref sNextId);
                sCallbacks[id] = (Func<object, Task<object>>)value;
                serializer.Serialize(writer, new Dictionary<string, int> { { "$func", id } });
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
