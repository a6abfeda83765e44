using System.Windows.Forms;

namespace AemCompanionCommon
{
    /// <summary>
    /// Runs actions on the caller's GUI thread. The application hands its implementation to
    /// Proxy.SetThreadSafeControl, and every backend event is relayed through it.
    /// </summary>
    public interface IThreadSafeControl
    {
        /// <summary>
        /// Runs the action on the control's thread; when waitForCompletion is true the call
        /// returns only after the action has run.
        /// </summary>
        void InvokeThreadSafe(MethodInvoker action, bool waitForCompletion);
    }
}
