// Stand-in for NI's NationalInstruments.TestStand.Utility library (shared helpers of the TestStand
// tools): a small working replacement with only the members MigrationTool calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.Utility
{
    /// <summary>
    /// Starts a TestStand application's entry point.
    /// </summary>
    public static class LaunchTestStandApplicationInNewDomain
    {
        public delegate void MainEntryPointDelegate(string[] args);
        public delegate void DisplayErrorMessageDelegate(string caption, string message);

        /// <summary>
        /// Runs the entry point; an exception that escapes it is shown through displayError.
        /// </summary>
        public static void LaunchProtected(MainEntryPointDelegate entryPoint, string[] args, string applicationName, DisplayErrorMessageDelegate displayError, bool newDomain)
        {
            // newDomain is ignored in this stub, so the entry point always runs in the current
            // application domain, unlike TestStand's library, which can start it in a new one.
            try
            {
                entryPoint(args);
            }
            catch (Exception e)
            {
                displayError(applicationName, e.Message);
            }
        }
    }

    /// <summary>
    /// Runs the message loop of an application.
    /// </summary>
    public static class ApplicationWrapper
    {
        public static void Run(ApplicationContext context)
        {
            Application.AddMessageFilter(new HelpKeyFilter());
            Application.Run(context);
        }

        /// <summary>
        /// Mono on X11 does not turn F1 into a help request as Windows does: this raises HelpRequested
        /// on the form of the control that has the focus.
        /// </summary>
        private class HelpKeyFilter : IMessageFilter
        {
            private const int WM_KEYDOWN = 0x100;

            public bool PreFilterMessage(ref Message m)
            {
                Control control = Control.FromHandle(m.HWnd);
                Form form = control == null ? null : control.FindForm();
                if (m.Msg != WM_KEYDOWN || (Keys)(int)m.WParam != Keys.F1 || form == null)
                {
                    return false;
                }
                typeof(Control).GetMethod("OnHelpRequested", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { new HelpEventArgs(Control.MousePosition) });
                return true;
            }
        }
    }

    /// <summary>
    /// Miscellaneous helpers of the TestStand tools.
    /// </summary>
    public static class MiscUtil
    {
        public delegate void ApplyToPropertyObject<T>(PropertyObject obj, ref T value);

        private static readonly HashAlgorithm sHashAlgorithm = MD5.Create();

        /// <summary>
        /// The hash algorithm of the file checksums (MD5).
        /// </summary>
        public static HashAlgorithm HashAlgorithm
        {
            get
            {
                return sHashAlgorithm;
            }
        }

        /// <summary>
        /// Returns the resource string with each replacement applied, formatted with args when they are given.
        /// </summary>
        public static string RStringReplace(Engine engine, string category, string tag, Dictionary<string, string> replacements, params object[] args)
        {
            object found;
            string text = ApplyReplacements(engine.GetResourceString(category, tag, tag, out found), replacements);
            return args.Length > 0 ? string.Format(text, args) : text;
        }

        private static string ApplyReplacements(string text, Dictionary<string, string> replacements)
        {
            foreach (KeyValuePair<string, string> replacement in replacements)
            {
                text = text.Replace(replacement.Key, replacement.Value);
            }
            return text;
        }

        /// <summary>
        /// Replaces the text of the control and of every control below it that is a tag of the category
        /// (ignoring '&amp;') with its resource string.
        /// </summary>
        public static void TranslateReplace(Engine engine, string category, Control control, Dictionary<string, string> replacements)
        {
            object found;
            string text = engine.GetResourceString(category, control.Text.Replace("&", ""), null, out found);
            if ((bool)found)
            {
                control.Text = ApplyReplacements(text, replacements);
            }
            foreach (Control child in control.Controls)
            {
                TranslateReplace(engine, category, child, replacements);
            }
        }

        public static void DisplayErrorMessage(string caption, string message)
        {
            MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void DisplayException(Engine engine, string caption, Exception e)
        {
            DisplayErrorMessage(caption, e.Message);
        }

        public static void DoSynchronousGCForCOMObjectDestruction()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        /// <summary>
        /// Calls func on root and on every sub-property and array element below it, depth first.
        /// </summary>
        public static void ApplyToAllPropertyObjects<T>(PropertyObject root, ApplyToPropertyObject<T> func, ref T value)
        {
            func(root, ref value);
            foreach (PropertyObject child in root.Children)
            {
                ApplyToAllPropertyObjects(child, func, ref value);
            }
        }
    }

    /// <summary>
    /// Shows the wait cursor while it is alive.
    /// </summary>
    public sealed class AutoWaitCursor : IDisposable
    {
        private readonly Cursor mPreviousCursor = Cursor.Current;

        public AutoWaitCursor()
        {
            Cursor.Current = Cursors.WaitCursor;
        }

        public void Dispose()
        {
            Cursor.Current = mPreviousCursor;
        }
    }

    /// <summary>
    /// Functions of TestStand's framework DLL.
    /// </summary>
    public static class TEFwk
    {
        /// <summary>
        /// False: this is a release build.
        /// </summary>
        public static bool IsDevBuild()
        {
            return false;
        }

        /// <summary>
        /// True when the path is not empty and has no invalid path characters.
        /// </summary>
        public static bool IsValidPath(string path, bool allowWildcards)
        {
            return !string.IsNullOrEmpty(path) && path.IndexOfAny(Path.GetInvalidPathChars()) < 0;
        }
    }
}
