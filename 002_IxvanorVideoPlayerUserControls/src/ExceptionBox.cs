/*
 * Shows an unexpected exception in a SQL Server ExceptionMessageBox and decides from the user's
 * choice whether the process survives. Show wraps the exception in an ApplicationException, and
 * PopulateAppInfo fills that wrapper's Data dictionary with error, machine and process details.
 * Helper supplies the byte formatting, the admin check and the joining extension methods that turn
 * those details into strings.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.SqlServer.MessageBox;
using Microsoft.VisualBasic.Devices;

namespace Ixvanor.VideoPlayer.UserControls
{
    public static class ExceptionBox
    {
        public static void Show(IWin32Window owner, Exception ex, bool critical = false)
        {
            // The message names only the exception type; the original exception is kept as the
            // inner exception for the details.
            var exceptionText = string.Format("An unexpected error '{0}' has occurred.", ex.GetType());
            var appException = new ApplicationException(exceptionText, ex);
            // Details go on the wrapper's Data, so the caller's exception is left unchanged.
            PopulateAppInfo(appException.Data, ex);

            var messageBox = new ExceptionMessageBox(appException)
                                 {
                                     Buttons = ExceptionMessageBoxButtons.Custom,
                                     Caption = string.Format("{0} Error", ex.Source),
                                     ShowToolBar = true,
                                     Symbol = ExceptionMessageBoxSymbol.Error
                                 };

            // Critical errors offer only Abort and kill the process once the dialog closes,
            // whatever the user does.
            if (critical)
            {
                messageBox.SetButtonText(ExceptionMessageBox.AbortButtonText);
                messageBox.Show(owner);
                // Process.Kill ends the process at once, so no finally blocks or form closing
                // handlers run afterwards.
                Process.GetCurrentProcess().Kill();
            }
            else
            {
                // Button1 is Ignore, the first text given; any other result kills the process.
                messageBox.SetButtonText(ExceptionMessageBox.IgnoreButtonText, ExceptionMessageBox.AbortButtonText);
                messageBox.Show(owner);
                if (messageBox.CustomDialogResult != ExceptionMessageBoxDialogResult.Button1)
                    Process.GetCurrentProcess().Kill();
            }
        }
        
        /// <summary>
        /// IDictionary.Add throws on a duplicate key, so each entry here needs a distinct name.
        /// </summary>
        private static void PopulateAppInfo(IDictionary data, Exception ex)
        {
            data.Add("AdvancedInformation.Error Type", ex.GetType());
            data.Add("AdvancedInformation.Error Message", ex.Message);
            data.Add("AdvancedInformation.Error Source", ex.Source);
            data.Add("AdvancedInformation.Error Site", ex.TargetSite);
            data.Add("AdvancedInformation.Error occurred", ex.StackTrace);

            data.Add("AdvancedInformation.OS Version", Environment.OSVersion);
            var computerInfo = new ComputerInfo();
            // ComputerInfo reports ulong, which is cast for ByteCountToString; for example,
            // 17179869184 bytes becomes "16 GB".
            data.Add("AdvancedInformation.Total Physical Memory", Helper.ByteCountToString((long) computerInfo.TotalPhysicalMemory));
            data.Add("AdvancedInformation.Available Physical Memory", Helper.ByteCountToString((long) computerInfo.AvailablePhysicalMemory));
            data.Add("AdvancedInformation.Date Time", DateTime.Now);
            data.Add("AdvancedInformation.User Name", GetUserName());
            data.Add("AdvancedInformation.Application Startup Path", Application.StartupPath);
            data.Add("AdvancedInformation.Application Executable Path", Application.ExecutablePath);
            data.Add("AdvancedInformation.CurrentDirectory", Environment.CurrentDirectory);
            data.Add("AdvancedInformation.SystemDirectory", Environment.SystemDirectory);
            data.Add("AdvancedInformation.Ran As Admin", Helper.IsUserAnAdministrator());
            data.Add("AdvancedInformation.HasShutdownStarted", Environment.HasShutdownStarted);
            data.Add("AdvancedInformation.MachineName", Environment.MachineName);
            data.Add("AdvancedInformation.ProcessorCount", Environment.ProcessorCount);

            // Drive roots are joined with ", " by the array ToString extension in Helper.
            var logicalDrives = Environment.GetLogicalDrives();
            data.Add("AdvancedInformation.LogicalDrives", logicalDrives.ToString(", "));

            // Each variable is written as name = value, and the pairs are joined with "; ".
            data.Add("AdvancedInformation.EnvironmentVariables", Environment.GetEnvironmentVariables().ToString(" = ", "; "));

            data.Add("AdvancedInformation.RuntimeVersion", Environment.Version);

            var process = Process.GetCurrentProcess();
            data.Add("AdvancedInformation.Thread Count", process.Threads.Count);
            data.Add("AdvancedInformation.Handle Count", process.HandleCount);
            data.Add("AdvancedInformation.VM Size", Helper.ByteCountToString(process.VirtualMemorySize64));
            data.Add("AdvancedInformation.Peak VM Size", Helper.ByteCountToString(process.PeakVirtualMemorySize64));
            data.Add("AdvancedInformation.Working Set Size", Helper.ByteCountToString(process.WorkingSet64));
            // Mono on Linux has no working-set limits to report and throws for them.
            try
            {
                data.Add("AdvancedInformation.Max Working Set Size", Helper.ByteCountToString(process.MaxWorkingSet.ToInt64()));
                data.Add("AdvancedInformation.Min Working Set Size", Helper.ByteCountToString(process.MinWorkingSet.ToInt64()));
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
            // Lists each loaded module's name, separated by commas.
            data.Add("AdvancedInformation.Modules", process.Modules.ToString(", "));
        }

        /// <summary>
        /// Starts from Environment.UserName and replaces it with the Windows identity name when
        /// GetCurrent returns an identity.
        /// </summary>
        private static string GetUserName()
        {
            var user = WindowsIdentity.GetCurrent();
            var userNameIfFailed = Environment.UserName;
            if (user != null)
                userNameIfFailed = user.Name;
            return userNameIfFailed;
        }
    }

    public static class Helper
    {
        public static bool IsUserAnAdministrator()
        {
            return Ixvanor.Utilities.WinApi.IsUserAnAdmin();
        }

        /// <summary>
        /// Scales by powers of 1024: place is floor(log1024 of the absolute count), and the value
        /// is rounded to one decimal. For example, 1536 gives a log of 1.06, place 1 and 1.5, so
        /// "1.5 KB"; -2048 gives "-2 KB". Because long tops out below 8 EB, place never exceeds 6.
        /// </summary>
        public static string ByteCountToString(long byteCount)
        {
            string[] units = {"B", "KB", "MB", "GB", "TB", "PB", "EB"};

            // Zero is handled first because Math.Log(0) is negative infinity and cannot yield a
            // valid index.
            if (byteCount == 0)
                return "0" + units[0];

            var absByteCount = Math.Abs(byteCount);
            var place = Convert.ToInt32(Math.Floor(Math.Log(absByteCount, 1024)));
            var number = Math.Round(absByteCount/Math.Pow(1024, place), 1);
            // The 0.## format drops trailing zeros, so 2.0 prints as 2.
            return string.Format("{0:0.##} {1}", Math.Sign(byteCount)*number, units[place]);
        }

        public static string ToString(this ProcessModuleCollection source, string separator)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            // Copied into a typed array through ICollection so Enumerable.Aggregate can run over
            // it.
            ICollection collection = source;
            var arr = new ProcessModule[collection.Count];
            collection.CopyTo(arr, 0);
            // Appends each name plus the separator, then the result selector cuts off the final
            // separator.
            return System.Linq.Enumerable.Aggregate(arr, new StringBuilder(), (sb, module) => sb.Append(module.ModuleName + separator),
                                          sb => sb.ToString(0, sb.Length - separator.Length));
        }
        public static string ToString<T>(this T[] source, string separator)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            // string.Join calls ToString on each element.
            return string.Join(separator, source);
        }

        public static string ToString(this IDictionary source, string keyValueSeparator, string sequenceSeparator)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            // Uses the same append-then-trim approach as the module list, over DictionaryEntry
            // pairs.
            return source.Cast<DictionaryEntry>().Aggregate(new StringBuilder(),
                                          (sb, pair) =>
                                          sb.Append(pair.Key + keyValueSeparator + pair.Value + sequenceSeparator),
                                          sb => sb.ToString(0, sb.Length - sequenceSeparator.Length));
        }
    }
}
