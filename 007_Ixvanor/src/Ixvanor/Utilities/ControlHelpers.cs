using System;
using System.Windows.Forms;

namespace Ixvanor.Utilities
{
    public static class ControlHelpers
    {
        /// <summary>
        /// Raised with the exception that an action queued by DoAsync threw on the UI thread.
        /// </summary>
        public static event EventHandler<UnhandledExceptionEventArgs> UnhandledException;

        /// <summary>
        /// Queues the action on the control's UI thread and returns at once.
        /// </summary>
        public static void DoAsync(this Control control, Action action)
        {
            control.BeginInvoke((MethodInvoker) (() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    var handler = UnhandledException;
                    if (handler == null)
                        throw;
                    handler(control, new UnhandledExceptionEventArgs(ex, false));
                }
            }));
        }
    }
}
