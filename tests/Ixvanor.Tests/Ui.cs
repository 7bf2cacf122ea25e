/*
 * Runs test bodies against a live main window on its own thread and reads the form's private
 * members by reflection. Run waits for that thread to end and rethrows whatever the body threw.
 * Field and Click are called from inside such a body, on the UI thread.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using MediaPlayerDotNet;

namespace Ixvanor.Tests
{
    /// <summary>
    /// Creates the main form as Main does, shows it, runs the test body on the UI thread, and closes
    /// it again.
    /// </summary>
    internal static class Ui
    {
        public static void Run(Action<MainForm> body)
        {
            Exception failure = null;
            var ran = false;
            var thread = new System.Threading.Thread(() =>
            {
                try
                {
                    using (var form = new MainForm())
                    {
                        // The body runs from the message loop, as a user's action would.
                        form.Shown += (sender, args) => form.BeginInvoke((MethodInvoker) delegate
                        {
                            try
                            {
                                ran = true;
                                body(form);
                            }
                            catch (Exception ex)
                            {
                                failure = ex;
                            }
                            finally
                            {
                                // The body may already have ended the form, for example through
                                // the Exit item, so Close is called only while the form still
                                // exists; closing it ends Application.Run.
                                if (!form.IsDisposed)
                                    form.Close();
                            }
                        });
                        Application.Run(form);
                    }
                }
                catch (Exception ex)
                {
                    // A failure from the body takes priority over one raised later while the form
                    // is torn down.
                    failure = failure ?? ex;
                }
            });
            // Windows Forms needs a single-threaded apartment, and the state must be set before
            // Start; Join then makes sure failure and ran are read only after the thread has
            // finished.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null)
                throw new Exception("UI test failed", failure);
            // Without this check, a form that never reached Shown would let the test pass having
            // checked nothing.
            if (!ran)
                throw new Exception("The main window never ran the test");
        }

        public static T Field<T>(object owner, string name)
        {
            // Only fields declared on the owner's runtime type, or public ones it inherits, are
            // found; private fields of a base class are not.
            return (T) owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        public static void Click(Form form, string itemName)
        {
            // PerformClick runs the item's handlers synchronously, so a modal dialog it opens
            // keeps this call from returning until the dialog closes.
            Field<ToolStripItem>(form, itemName).PerformClick();
        }
    }
}
