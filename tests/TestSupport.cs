/*
 * Prepares the machine and the UI harness that every test uses. TestMachine's static constructor
 * runs once per process: it finds the repository, wipes the temp root, points TESTSTAND_ROOT and
 * Mono's registry there and registers versions with a shell script. Reset then lays out the files
 * before each test. Gui queues each test's steps on one long-lived STA thread and answers modal
 * dialogs from a timer. Tool wraps the tool's application context and reaches its private fields
 * through the reflection helpers Get and Call. Tests don't run in parallel because all of this is
 * process-wide: environment variables, the shared folders and the single UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using NationalInstruments.TestStand.Utility;
using Xunit;
using Timer = System.Windows.Forms.Timer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MigrationTool.Tests
{
    /// <summary>
    /// The machine the tests run the tool on: TESTSTAND_ROOT and Mono's registry in a folder of their own,
    /// TestStand 2021, 2019 and 2010 registered (and 3.5, 2022 and a key with no version, which the tool must leave out).
    /// </summary>
    internal static class TestMachine
    {
        /// <summary>
        /// Every path the tests use lies below this folder. It is deleted at startup so that files
        /// left by an earlier run can't change results.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "migration-tool-tests");
        /// <summary>
        /// The suffix the tests expect on version names, chosen by the bitness of the process
        /// running the tests.
        /// </summary>
        public static readonly string Bitness = Environment.Is64BitProcess ? " (64-bit)" : " (32-bit)";
        public static readonly string RepoDir;

        static TestMachine()
        {
            // Walks up from the test binaries' folder until it finds the register-teststand
            // script. TrimEnd drops a trailing slash so GetDirectoryName returns the parent:
            // "/a/b/" would give "/a/b", but "/a/b" gives "/a".
            RepoDir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(RepoDir, "stubs", "register-teststand")))
            {
                RepoDir = Path.GetDirectoryName(RepoDir.TrimEnd('/'));
            }
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
            // At process exit, deletes the checksum and conflicts files the tests wrote into
            // Program.CheckSumDir. It matches only names starting "TestStand " and ending in "
            // Checksums.txt" or " Conflicts.xml", so other files there stay.
            AppDomain.CurrentDomain.ProcessExit += delegate
            {
                foreach (string file in Directory.GetFiles(Program.CheckSumDir, "TestStand *.*").Where(f => f.EndsWith(" Checksums.txt") || f.EndsWith(" Conflicts.xml")))
                {
                    File.Delete(file);
                }
            };
            // Set before any version is registered or the tool runs, so the registration script
            // and the tool resolve the TestStand folders and Mono registry keys below Root.
            Environment.SetEnvironmentVariable("TESTSTAND_ROOT", Root);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            // Each entry is "<version> <display name>", passed as the script's arguments. 3.5 and
            // 2022 are registered so tests can check that the tool leaves out versions outside its
            // range.
            foreach (string version in new[] { "21.0.0 2021", "19.0.0 2019", "4.5.0 2010", "3.5.0 3.5", "22.0.0 2022" })
            {
                Run("bash", "\"" + Path.Combine(RepoDir, "stubs", "register-teststand") + "\" " + version);
            }
            // Writes straight into Mono's registry layout a "dev" key with only a Path value and
            // no version, which the tool must skip.
            Write(Path.Combine(Root, "registry/LocalMachine/software/national instruments/teststand/dev/values.xml"),
                "<values><value name=\"Path\" type=\"string\">" + Root + "</value></values>");
        }

        /// <summary>
        /// The public documents folder of a version under Root; for example, Public("2019
        /// (64-bit)") ends in ".../TestStand 2019 (64-bit)".
        /// </summary>
        public static string Public(string version)
        {
            return Path.Combine(Root, "Users/Public/Documents/National Instruments/TestStand " + version);
        }

        public static string CommonAppData(string version)
        {
            return Path.Combine(Root, "ProgramData/National Instruments/TestStand " + version);
        }

        public static string LocalAppData(string version)
        {
            return Path.Combine(Root, "AppData/Local/National Instruments/TestStand " + version);
        }

        /// <summary>
        /// The source version most tests scan, as its display name with bitness.
        /// </summary>
        public static string Source2019
        {
            get
            {
                return "2019" + Bitness;
            }
        }

        /// <summary>
        /// The version the tool migrates into, with bitness.
        /// </summary>
        public static string Target
        {
            get
            {
                return "2021" + Bitness;
            }
        }

        /// <summary>
        /// Named by the version number 19.0 rather than by the display name the folders use.
        /// </summary>
        public static string ChecksumFile
        {
            get
            {
                return Path.Combine(Program.CheckSumDir, "TestStand 19.0" + Bitness + " Public Files Checksums.txt");
            }
        }

        /// <summary>
        /// Reset deletes this file, so a 2010 scan finds no checksum file unless a test writes one.
        /// </summary>
        public static string Checksum2010File
        {
            get
            {
                return Path.Combine(Program.CheckSumDir, "TestStand 4.5.0 Public Files Checksums.txt");
            }
        }

        /// <summary>
        /// UseShellExecute false starts the file directly, so the arguments and the inherited
        /// environment pass as given. The exit code is returned; callers here ignore it.
        /// </summary>
        public static int Run(string fileName, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public static void Write(string path, string text)
        {
            // Creates any missing parent folders first, so Reset can write deep paths into a
            // freshly wiped Root.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Upper-case hex MD5 of the UTF-8 text with its dashes removed, the form the checksum
        /// lines take; for example, Md5("same") pairs with b.seq.
        /// </summary>
        public static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-", "");
            }
        }

        /// <summary>
        /// Lays out TestStand 2019's customised files, the 2021 folders, the 2019 checksum file (none for 2010) and
        /// the conflicts files of 2021 and 2019, removing what an earlier test left.
        /// </summary>
        public static void Reset()
        {
            // Deletes only the per-test folders. The registry folder from the static constructor
            // stays, so registration happens once per process.
            foreach (string folder in new[] { "Users", "ProgramData", "AppData", "Backups" })
            {
                if (Directory.Exists(Path.Combine(Root, folder)))
                {
                    Directory.Delete(Path.Combine(Root, folder), true);
                }
            }
            // Clears a relocated Cfg folder set by an earlier test, so it can't reach the next
            // one.
            Environment.SetEnvironmentVariable("TESTSTAND_CFG_DIR", null);
            string source = Public(Source2019);
            string target = Public(Target);
            // The source files cover each status. a.txt differs from its checksum and from the
            // target copy. b.seq matches both. c.seq differs from its checksum. new.txt has no
            // checksum. i.txt matches its checksum but has no target copy.
            Write(source + "/Components/Models/a.txt", "changed");
            Write(source + "/Components/b.seq", "same");
            Write(source + "/Components/c.seq", "mine");
            Write(source + "/Components/new.txt", "new");
            // po.seq holds a path inside the source Components folder, a look-alike path with X
            // added to the folder name, and an expression whose escaped string literals contain
            // source paths. The migration test checks how each one is redirected.
            Write(source + "/Components/po.seq", "TestStand Property Object File: PropertyObjectFileType_Generic\n"
                + "Container Step {\n    String Path = \"" + source + "/Components/b.seq\"\n    String Other = \"" + source + "X/b.seq\"\n"
                + "    String:Expression Expr = \"Locals.x = \\\"" + source + "/Components\\\" + @\\\"" + source + "/Components/c.seq\\\"\"\n}\n");
            Write(source + "/Examples/x.txt", "example");
            Write(source + "/Identical/i.txt", "installed");
            // The Include array names three paths: one in the source public folder, one in the
            // source CommonAppData and one in the 2019 install folder under Program Files. After
            // migration each is expected to be rewritten differently.
            Write(CommonAppData(Source2019) + "/Cfg/TestExec.ini", "TestStand Property Object File: PropertyObjectFileType_Generic\n"
                + "Container TypePalettes {\n    Array Include {\n        String [0] = \"" + source + "/Components/b.seq\"\n"
                + "        String [1] = \"" + CommonAppData(Source2019) + "/Cfg/Types.ini\"\n"
                + "        String [2] = \"" + Root + "/Program Files/National Instruments/TestStand 2019/Components/t.ini\"\n    }\n}\n");
            Write(LocalAppData(Source2019) + "/SeqEdit.xml", "<layout/>");
            // The target's a.txt is made read-only, so migrating over it must first ask.
            Write(target + "/Components/Models/a.txt", "installed");
            File.SetAttributes(target + "/Components/Models/a.txt", FileAttributes.ReadOnly);
            Write(target + "/Components/b.seq", "same");
            Directory.CreateDirectory(CommonAppData(Target) + "/Cfg");
            Directory.CreateDirectory(LocalAppData(Target));
            // Each checksum line is "relative path|MD5" with forward slashes, one file per line.
            Write(ChecksumFile, "TestStandPublic/Components/Models/a.txt|" + Md5("installed") + "\nTestStandPublic/Components/b.seq|" + Md5("same")
                + "\nTestStandPublic/Components/c.seq|" + Md5("installed") + "\nTestStandPublic/Identical/i.txt|" + Md5("installed") + "\n");
            // Conflicts files list their files with backslashes. The 2021 file names b.seq and
            // c.seq; the 2019 file names new.txt.
            Write(Path.Combine(Program.CheckSumDir, "TestStand 21.0 Conflicts.xml"), "<conflicts><conflict><description>C2021</description><files>"
                + "<file>TestStandPublic\\Components\\b.seq</file><file>TestStandPublic\\Components\\c.seq</file></files></conflict></conflicts>");
            Write(Path.Combine(Program.CheckSumDir, "TestStand 19.0 Conflicts.xml"), "<conflicts><conflict><description>C2019</description><files>"
                + "<file>TestStandPublic\\Components\\new.txt</file></files></conflict></conflicts>");
            File.Delete(Checksum2010File);
        }

        /// <summary>
        /// Reads a field or, when there is none, a property, public or not. Passing a Type reads a
        /// static member. A name that matches neither ends in a NullReferenceException.
        /// </summary>
        public static object Get(object obj, string name)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            Type type = obj as Type ?? obj.GetType();
            FieldInfo field = type.GetField(name, flags);
            return field != null ? field.GetValue(obj is Type ? null : obj) : type.GetProperty(name, flags).GetValue(obj is Type ? null : obj);
        }

        public static object Call(object obj, string name, params object[] args)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            Type type = obj as Type ?? obj.GetType();
            // Matches by name and argument count only, and First throws InvalidOperationException
            // when nothing matches. Invoke wraps the callee's exceptions in
            // TargetInvocationException, which Gui.Run unwraps.
            MethodInfo method = type.GetMethods(flags).First(m => m.Name == name && m.GetParameters().Length == args.Length);
            return method.Invoke(obj is Type ? null : obj, args);
        }
    }

    /// <summary>
    /// Runs a test's steps on a UI thread of their own, as the tool runs them, answering every message
    /// box (recorded in Messages) so that none hangs the test.
    /// </summary>
    internal sealed class Gui
    {
        /// <summary>
        /// The text of every message box answered, in the order they appeared.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// Chooses a message box's result from its text: Yes unless a test replaces this.
        /// </summary>
        public Func<string, DialogResult> Answer = text => DialogResult.Yes;
        /// <summary>
        /// Handles modal dialogs that aren't message boxes. While it is null, such dialogs stay
        /// open.
        /// </summary>
        public Action<Form> OtherDialog;
        /// <summary>
        /// Forms already handled, so the timer and Until answer each dialog once even while it
        /// stays open.
        /// </summary>
        private readonly HashSet<Form> mAnswered = new HashSet<Form>();

        /// <summary>
        /// Created on the first use of Gui and reused by every test for the rest of the process.
        /// </summary>
        private static readonly BlockingCollection<Action> sWork = StartUiThread();

        /// <summary>
        /// One UI thread for all tests, as the tool has one: Mono posts to the thread that made the first
        /// WindowsFormsSynchronizationContext.
        /// </summary>
        private static BlockingCollection<Action> StartUiThread()
        {
            BlockingCollection<Action> work = new BlockingCollection<Action>();
            Thread thread = new Thread(delegate ()
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // Blocks while the queue is empty and runs the queued actions one at a time, in
                // order.
                foreach (Action action in work.GetConsumingEnumerable())
                {
                    action();
                }
            });
            // A background thread, so a step that never returns doesn't keep the test process
            // alive.
            thread.IsBackground = true;
            // STA because Windows Forms dialogs and the clipboard require a single-threaded
            // apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        public static void Run(Action<Gui> steps)
        {
            Exception error = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // The steps run on the UI thread while the caller blocks on done.
            sWork.Add(delegate
            {
                Gui gui = new Gui();
                // A Forms timer ticks on the UI thread whenever messages are pumped, including
                // inside a modal dialog's own loop. That is how blocking message boxes get
                // answered.
                Timer timer = new Timer { Interval = 50 };
                timer.Tick += delegate { gui.AnswerDialogs(); };
                timer.Start();
                try
                {
                    steps(gui);
                }
                catch (Exception e)
                {
                    // Kept rather than rethrown, so the cleanup runs and the exception is raised
                    // on the test's own thread.
                    error = e;
                }
                finally
                {
                    timer.Stop();
                    // The list is copied first because disposing forms changes
                    // Application.OpenForms. Windows left open would otherwise be seen by the next
                    // test's dialog scan.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        form.Dispose();
                    }
                    // Lets the messages that disposal queued run before the next test uses the
                    // thread.
                    Application.DoEvents();
                    done.Set();
                }
            });
            // A test whose steps don't finish within 120 s fails instead of hanging.
            Assert.True(done.WaitOne(TimeSpan.FromSeconds(120)), "the test's steps did not finish");
            if (error != null)
            {
                // Unwraps the TargetInvocationException that Call produces, so the test reports
                // the real exception with its original stack trace.
                ExceptionDispatchInfo.Capture(error is TargetInvocationException ? error.InnerException : error).Throw();
            }
        }

        private void AnswerDialogs()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                // Skips hidden, non-modal and already answered forms; only modal ones block the
                // steps.
                if (!form.Visible || !form.Modal || mAnswered.Contains(form))
                {
                    continue;
                }
                mAnswered.Add(form);
                // The message box is recognised by its class name, and its text is read from the
                // private field msgbox_text through Get.
                if (form.GetType().Name == "MessageBoxForm")
                {
                    string text = (string)TestMachine.Get(form, "msgbox_text");
                    Messages.Add(text);
                    DialogResult answer = Answer(text);
                    // The result is set through BeginInvoke, so the message loop applies it after
                    // this tick returns. Setting DialogResult on a modal form closes it.
                    form.BeginInvoke(new MethodInvoker(delegate { form.DialogResult = answer; }));
                }
                else if (OtherDialog != null)
                {
                    OtherDialog(form);
                }
            }
        }

        /// <summary>
        /// Pumps messages until the condition holds.
        /// </summary>
        public void Until(Func<bool> condition, string what)
        {
            // Allows 30 s. The failure text lists the answered messages to show what the tool said
            // meanwhile.
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out waiting for " + what + "; messages: " + string.Join(" | ", Messages));
                // DoEvents lets the tool's queued work and timers run on this thread.
                // AnswerDialogs is also called directly, so a dialog is answered without waiting
                // for the 50 ms tick.
                Application.DoEvents();
                AnswerDialogs();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Runs the application's message loop as Program does, doing step once it runs; true when the
        /// program ended by itself.
        /// </summary>
        public bool RunsToEnd(ApplicationContext context, Action step)
        {
            // Stays true unless the watchdog fires.
            bool ended = true;
            // After 20 s, the watchdog ends the loop itself and reports false, so a program that
            // never exits doesn't hang the test.
            Timer watchdog = new Timer { Interval = 20000 };
            watchdog.Tick += delegate { ended = false; watchdog.Stop(); context.ExitThread(); };
            // Runs step 100 ms after the loop starts, from inside the running loop, so it acts on
            // a live program as a user would.
            Timer starter = new Timer { Interval = 100 };
            starter.Tick += delegate { starter.Stop(); step(); };
            watchdog.Start();
            starter.Start();
            // Returns once the context exits the thread, whether the program or the watchdog made
            // it do so.
            ApplicationWrapper.Run(context);
            // Both timers are stopped so neither fires in a later loop on the same thread.
            watchdog.Stop();
            starter.Stop();
            return ended;
        }
    }

    /// <summary>
    /// The tool as Program starts it: its application context with its three windows.
    /// </summary>
    internal sealed class Tool
    {
        public readonly Gui Gui;
        public readonly MigrationToolAppContext Context;
        public readonly VersionSelectDlg Versions;
        public readonly ProgressBarDlg Progress;
        public readonly MigrationToolForm Main;

        public Tool(Gui gui)
        {
            Gui = gui;
            // Building the context creates its three windows; the tests reach them through its
            // private fields.
            Context = new MigrationToolAppContext();
            Versions = (VersionSelectDlg)TestMachine.Get(Context, "versionSelectDlg");
            Progress = (ProgressBarDlg)TestMachine.Get(Context, "progressBarDlg");
            Main = (MigrationToolForm)TestMachine.Get(Context, "migrationToolDlg");
            // Returns only once the version dialog is showing, the first window the tool opens.
            gui.Until(() => Versions.Visible, "the version dialog");
        }

        public void Select(string version)
        {
            // Picks the entry whose display version with bitness matches, such as "2019 (64-bit)".
            // First throws if that version isn't listed.
            Versions.VersionsCombo.SelectedItem = Versions.VersionsCombo.Items.Cast<TSVersion>().First(v => v.DisplayVersionWithBitness == version);
        }

        /// <summary>
        /// Chooses the source version and scans it, as Next does.
        /// </summary>
        public void Scan(string version)
        {
            Select(version);
            Versions.NextButton.PerformClick();
            // Returns once the scan has ended and the main window is visible.
            Gui.Until(() => Main.Visible, "the main window");
        }

        public DragonNet.WndPropertyPanel Tree
        {
            get
            {
                return (DragonNet.WndPropertyPanel)TestMachine.Get(Main, "mFileTree");
            }
        }

        public MigrationToolForm.MigrationData Root
        {
            get
            {
                return (MigrationToolForm.MigrationData)Tree.RootObject;
            }
        }

        /// <summary>
        /// The row of a relative path ("TestStandPublic/Components/b.seq"), its folders expanded.
        /// </summary>
        public MigrationToolForm.MigrationData Row(string relativePath)
        {
            MigrationToolForm.MigrationData data = Root;
            foreach (string name in relativePath.Split('/'))
            {
                // Each folder is expanded before its children are searched, so they exist as rows.
                // A missing segment, such as a file the current view hides, gives null.
                data.Expand();
                data = Enumerable.Range(0, data.GetNumChildren()).Select(i => (MigrationToolForm.MigrationData)data.GetChild(i)).FirstOrDefault(d => d.File.FileName == name);
                if (data == null)
                {
                    return null;
                }
            }
            return data;
        }

        public string Cell(string relativePath, int columnId)
        {
            // Reads a cell's displayed text by column id.
            return Row(relativePath).GetStringValue(new DragonNet.TIWValueArgs(columnId, DragonNet.ValueContext.Display));
        }

        /// <summary>
        /// Clicks a cell of a row with the mouse.
        /// </summary>
        public void Click(string relativePath, int columnIndex, MouseButtons button = MouseButtons.Left)
        {
            int row = Row(relativePath).GetRow();
            // x is the middle of the column: the widths of the earlier columns plus half its own.
            // y assumes a 20-pixel header and 18-pixel rows and aims at the row's middle. For
            // example, row 2 in the second column, with columns 20 and 100 wide, gives x = 70 and
            // y = 65.
            int x = Tree.Columns.Take(columnIndex).Sum(c => c.Width) + Tree.Columns[columnIndex].Width / 2;
            // Calls the protected OnMouseDown through reflection, the handler a real click
            // reaches.
            TestMachine.Call(Tree, "OnMouseDown", new MouseEventArgs(button, 1, x, 20 + row * 18 + 9, 0));
        }

        /// <summary>
        /// Sets the backup folder and clicks Migrate. The outcome shows up in the answered messages
        /// and in the files on disk.
        /// </summary>
        public void Migrate(string backupFolder)
        {
            ((TextBox)TestMachine.Get(Main, "mBackupPathTextBox")).Text = backupFolder;
            ((Button)TestMachine.Get(Main, "mMigrateButton")).PerformClick();
        }
    }
}
