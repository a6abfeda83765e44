/*
 * Event payload that carries a pipe request string and a settable Response for handlers to fill.
 */
using System;

namespace AemCompanionCommon
{
    public class PipeMsgEventArgs : EventArgs
    {
        public string Request { get; set; }
        public string Response { get; set; }

        public PipeMsgEventArgs() { }

        public PipeMsgEventArgs(string request)
        {
            Request = request;
        }
    }
}
