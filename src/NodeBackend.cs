using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EdgeJs;
using log4net;

namespace AemCompanionCommon
{
    /// <summary>
    /// Hosts the JavaScript proxy in-process through Edge and turns its callbacks into .NET events.
    /// Call Initialize once before Execute or SendEvent so the proxy has its handlers.
    /// </summary>
    public class NodeBackend
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public delegate void BackendDelegate(object sender, BackendEventArgs args);
        public delegate void ProxyEventArgs(object sender, object data);

        public event EventHandler OnReady;

        public event ProxyEventArgs OnProgress;
        public event ProxyEventArgs OnSync;
        public event ProxyEventArgs OnGetFolder;
        public event ProxyEventArgs OnToggleDialog;
        public event ProxyEventArgs OnLogLevelChange;
        public event BackendDelegate OnEvent;

        private Func<object, Task<object>> mCallProxy;
        private Func<object, Task<object>> mOnMessage;
        private Func<object, Task<object>> mOnProgress;
        private Func<object, Task<object>> mOnSync;
        private Func<object, Task<object>> mOnGetFolder;
        private Func<object, Task<object>> mOnToggleDialog;
        private Func<object, Task<object>> mOnLogLevelChange;
        private Func<object, Task<object>> mOnEvent;

        /**
         * Wrapper for JS/C# object passing. Generally all the action info we send to node follows this
         * form (action + optional data)
         */
        private class ActionInfo<TAction, TData>
        {
            public TAction action;
            public TData data;

            public ActionInfo(TAction action, TData data)
            {
                this.action = action;
                this.data = data;
            }
        }

        /**
         * Special case of ActionInfo for proxy init
         */
        private class ProxyInitInfo<TOnMsg, TOnProgress, TOnSync, TOnGetFolder, TOnToggleDialog, TOnLogLevelChange, TOnEvent, TPort, TRoot, TOperatingSystem, TVersion> : ActionInfo<string, object>
        {
            /// <summary>
            /// These public field names become the property names the proxy reads. Renaming one
            /// changes what the JavaScript side sees.
            /// </summary>
            public TOnMsg onMsg;
            public TOnProgress onProgress;
            public TPort port;
            public TRoot root;
            public TOperatingSystem operatingSystem;
            public TVersion version;
            public TOnSync onSync;
            public TOnGetFolder onGetFolder;
            public TOnToggleDialog onToggleDialog;
            public TOnLogLevelChange onLogLevelChange;
            public TOnEvent onEvent;

            /// <summary>
            /// The parameter order (callbacks first, then port, root, operatingSystem, version)
            /// differs from the field order. The call in Initialize must follow the parameter
            /// order.
            /// </summary>
            public ProxyInitInfo(
                TOnMsg onMsg,
                TOnProgress onProgress,  
                TOnSync onSync,
                TOnGetFolder onGetFolder,
                TOnToggleDialog onToggleDialog,
                TOnLogLevelChange onLogLevelChange,
                TOnEvent onEvent,
                TPort port, 
                TRoot root,
                TOperatingSystem operatingSystem,
                TVersion version
            ) : base ("init", null)
            {
                this.onMsg = onMsg;
                this.onProgress = onProgress;
                this.onSync = onSync;
                this.onGetFolder = onGetFolder;
                this.onToggleDialog = onToggleDialog;
                this.onLogLevelChange = onLogLevelChange;
                this.onEvent = onEvent;
                this.port = port;
                this.root = root;
                this.operatingSystem = operatingSystem;
                this.version = version;
            }
        }

        /**
         * As similar usage
         */
        private class EventInfo<TData> : ActionInfo<string, TData>
        {
            /// <summary>
            /// The base action is always "event". The caller's name is kept separately in
            /// eventName.
            /// </summary>
            public EventInfo (string name, TData data) : base ("event", data)
            {
                eventName = name;
            }
            public string eventName { get; set; }
        }
     
        public NodeBackend(string logPath)
        {
            // Expands variables such as %TEMP% and turns backslashes into forward slashes, e.g.
            // "%TEMP%\logs" becomes "C:/Users/x/AppData/Local/Temp/logs".
            var logDir = Environment.ExpandEnvironmentVariables(logPath).Replace("\\", "/");

            //core method used to call the proxy. the proxy will pass execution results in using the various handler
            //delegates we set here (onMessage, onProgress, etc)
            mCallProxy = Edge.Func(@"
                var proxy = require('../javascript/init_proxy.js');
                return proxy.callProxy;
                ");

            /**
             * node-js has some fun issues where you need to asynchronously return a callback function instead of just returning it as
             * a result, so i've just done this part in javascript. We pass the proxy a callback similar to onMessage, and it will send
             * us a result generating function that we can pass over again when we need the produce an event
             */
            mOnMessage = async (dynamic info) =>
            {
                // Proxy levels map as 0 and 1 to Debug, 2 to Info and 3 to Warn. Any other value,
                // including negatives, is logged as Error.
                int level = (int)info.level;
                string message = String.Format("[JS]: {0}", info.message);
                switch (level)
                {
                    case 0:
                        log.Debug(message);
                        break;
                    case 1:
                        log.Debug(message);
                        break;
                    case 2:
                        log.Info(message);
                        break;
                    case 3:
                        log.Warn(message);
                        break;
                    default:
                        log.Error(message);
                        break;
                }
                return null;
            };

            mOnProgress = async (dynamic info) =>
            {
                log.Debug("received progress info");
                // With no subscriber the progress info is dropped. The proxy still gets null back
                // either way.
                if (OnProgress != null)
                {
                    OnProgress(this, info);
                }
                return null;
            };

            mOnSync = async (object info) =>
            {
                log.Debug("receieved sync info");
                if (OnSync != null)
                {
                    OnSync(this, info);
                }
                return null;
            };

            mOnGetFolder = async (object info) =>
            {
                log.Debug("receieved get folder");
                if (OnGetFolder != null)
                {
                    OnGetFolder(this, info);
                }
                return null;
            };

            mOnToggleDialog = async (object info) =>
            {
                log.Debug("received toggle dialog");
                if (OnToggleDialog != null)
                {
                    OnToggleDialog(this, info);
                }
                return null;
            };

            mOnLogLevelChange = async (object info) =>
            {
                log.Debug("recieved on log level change");
                if (OnLogLevelChange != null)
                {
                    OnLogLevelChange(this, info);
                }
                return null;
            };

            mOnEvent = async (dynamic info) =>
            {
                log.Debug("received event from node backend");
                // Unlike the other callbacks, OnEvent subscribers are run through
                // ProcessExecutor.FireAndForget instead of inline before returning to the proxy.
                ProcessExecutor.FireAndForget(() =>
                {
                    if (OnEvent != null)
                    {
                        OnEvent(this, new BackendEventArgs (info));
                    }
                });
                return null;
            };
        }

        protected NodeBackend(Func<object, Task<object>> callProxy, Func<object, Task<object>> onMessage, Func<object, Task<object>> onProgress, Task<object> onToggleDialog)
        {
            this.mCallProxy = callProxy;
            this.mOnMessage = onMessage;
            this.mOnProgress = onProgress;
        }

        public void Initialize(int port, string proxyRoot, string operatingSystem, string version)
        {
            // ProxyRoot is set synchronously, so it is readable as soon as Initialize returns,
            // even before init finishes.
            this.ProxyRoot = proxyRoot;

            /**
             * calls the initialize method in init_proxy.js
             **/
            ProcessExecutor.FireAndForget(async delegate
            {
                await Execute("init", new ProxyInitInfo<
                    Func<object, Task<object>>, 
                    Func<object, Task<object>>, 
                    Func<object, Task<object>>, 
                    Func<object, Task<object>>, 
                    Func<object, Task<object>>,
                    Func<object, Task<object>>,
                    Func<object, Task<object>>,
                    int, 
                    string, 
                    string,
                    string>(
                    mOnMessage, 
                    mOnProgress, 
                    mOnSync,
                    mOnGetFolder,
                    mOnToggleDialog,
                    mOnLogLevelChange,
                    mOnEvent,
                    port, 
                    proxyRoot,
                    operatingSystem,
                    version)
                );

                if (this.OnReady != null)
                {
                    this.OnReady (this, new EventArgs ());
                }
            });
        }

        public string ProxyRoot { get; set; }

        /**
         * Used to dispatch a command to the proxy.
         * args:
         *      action: string that indicates what sub-action to execute in the proxy, such as 'organize'
         *      data: optional data object that will be passed to the proxy. The data object can be anythingm such as a string,
         *      or a JSON style object with key/value pairs, etc. MUST BE SERIALIZABLE BY JSON.NET It seems that Edge does a more
         *      thorough job of serialization, but we can use JSON.NET side-channel to revert to plain JSON
         */
        public async Task<object> Execute(string action, object data = null)
        {
            //nodejs will barf if the second argumen is null, so we default it to this T_T
            if (data == null)
            {
                // An empty anonymous object serializes as {}, so the proxy always receives an
                // object rather than null.
                data = new { };
            }
            // Every call reaches the proxy as one ActionInfo. For Initialize the outer action is
            // "init" and its data is the ProxyInitInfo, which itself again carries action "init"
            // with null data plus the callbacks.
            var retVal = await mCallProxy(new ActionInfo<string, object>(action, data));
            return retVal;
        }

        public async Task<object> SendEvent (string eventName, object data = null)
        {
            // The event is nested two levels deep. Outer action "event" has data EventInfo{action
            // "event", eventName, data}. A null data stays null inside the EventInfo because only
            // the outer data is replaced by an empty object.
            var retVal = await Execute ("event", new EventInfo<object> (eventName, data));
            return retVal;
        }
    }
}
