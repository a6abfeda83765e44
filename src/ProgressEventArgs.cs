/*
 * Reads progress from a dynamic message in which err and done are optional. The index, total and
 * name members are read only while the message is neither done nor an error, and every other case
 * keeps the defaults.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;

namespace AemCompanionCommon
{
    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs() {
            CurrentIndex = 0;
            Total = 0;
            CurrentName = null;
            Done = false;
            Error = null;
        }

        public ProgressEventArgs(dynamic info) : this()
        {
            try {
                Error = info.err;
            } catch (RuntimeBinderException) { }
            try {
                Done = info.done;
            } catch (RuntimeBinderException) { }

            if (!Done && string.IsNullOrEmpty(Error))
            {
                // These three reads are not wrapped in try blocks, so a pending-progress message
                // that lacks any of them throws RuntimeBinderException out of the constructor.
                CurrentIndex = info.index;
                Total = info.total;
                CurrentName = info.name;
            }
        }

        public int CurrentIndex { get; set; }
        public int Total { get; set; }
        public string CurrentName { get; set; }
        public bool Done { get; set; }
        public string Error { get; set; }
    }
}
