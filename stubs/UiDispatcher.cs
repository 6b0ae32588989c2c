// Stand-in for the maker's framework library Brarovo.Framework.Windows (not served by any registry):
// runs work on the UI thread through a Windows Forms control, whose queue the UI message loop pumps.
using System;
using System.Windows.Forms;

namespace Brarovo.Framework.Windows
{
    public static class UiDispatcher
    {
        private static readonly object Gate = new object();
        private static Control control;

        // The UI thread is the first thread that calls CheckAccess or ExecuteAsync (Configurate, on the UI thread).
        private static Control Control
        {
            get
            {
                lock (Gate)
                {
                    if (control == null)
                    {
                        var created = new Control();
                        var _ = created.Handle; // forces the window, bound to this thread
                        control = created;
                    }
                    return control;
                }
            }
        }

        public static bool CheckAccess() => !Control.InvokeRequired;

        /// <summary>Posts the action to the UI thread and returns at once.</summary>
        public static void ExecuteAsync(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            Control.BeginInvoke(action);
        }
    }
}
