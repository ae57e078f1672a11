/*
 * Drives the migration tool the way a user would: choosing a source version, scanning, browsing
 * and checking files in the tree, migrating and reading the report. Every test but one runs its
 * steps inside Gui.Run on the shared UI thread, builds a Tool, and checks window texts, tree
 * cells, the answered message texts and the files left below TestMachine.Root. The checksum test
 * instead starts the tool as a separate mono process and clicks it with xdotool. The constructor
 * calls Reset so that each test starts from the same files and clears a relocated Cfg folder.
 * Tests that change PATH or the static version list put them back in finally blocks.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DragonNet;
using Xunit;
using static MigrationTool.Tests.TestMachine;

namespace MigrationTool.Tests
{
    /// <summary>
    /// What a user does with the tool, one test each, through the tool as Program and MigrationToolAppContext join it.
    /// </summary>
    public class UsageTests
    {
        /// <summary>
        /// Column ids, which are also the column indexes, of the file tree in display order.
        /// </summary>
        private const int CheckBoxColumn = 0, FilesColumn = 1, SinceInstallColumn = 2, ActionColumn = 3, ConflictsColumn = 4;

        public UsageTests()
        {
            Reset();
        }

        [Fact]
        public void VersionDialogListsVersionsFrom2010To2021NewestFirst()
        {
            Gui.Run(gui =>
            {
                Tool tool = new Tool(gui);
                // Distinct merges entries that share a display version. 2021 is the target, and
                // 3.5, 2022 and the versionless dev key must be missing.
                var versions = tool.Versions.VersionsCombo.Items.Cast<TSVersion>().ToList();
                Assert.Equal(new[] { "2019", "2010" }, versions.Select(v => v.DisplayVersion).Distinct());
                // The list must already be sorted newest first by parsed version number, and its
                // newest entry is preselected.
                Assert.Equal(versions.Select(v => v.Version), versions.OrderByDescending(v => new Version(v.Version)).Select(v => v.Version));
                Assert.Same(versions[0], tool.Versions.VersionsCombo.SelectedItem);
            });
        }

        [Fact]
        public void NoSourceVersionSaysSoAndEnds()
        {
            // A copy of the static list, so the finally block can restore it for the tests that
            // follow.
            var registered = TSVersion.SupportedSourceVersions.ToList();
            TSVersion.SupportedSourceVersions.Clear();
            try
            {
                Gui.Run(gui =>
                {
                    MigrationToolAppContext context = new MigrationToolAppContext();
                    // The step does nothing. The program must end by itself within the watchdog's
                    // 20 s, after exactly one message.
                    Assert.True(gui.RunsToEnd(context, () => { }));
                    Assert.Equal("No TestStand version from 2010 to before TestStand " + Target + " is installed. There are no files to migrate.", gui.Messages.Single());
                });
            }
            finally
            {
                TSVersion.SupportedSourceVersions.AddRange(registered);
            }
        }

        [Fact]
        public void NextShowsProgressUntilTheMainWindowAndBackReturns()
        {
            Gui.Run(gui =>
            {
                Tool tool = new Tool(gui);
                tool.Select(Source2019);
                tool.Versions.NextButton.PerformClick();
                // Right after Next, before the scan finishes, the progress dialog has replaced the
                // version dialog and names the source version in its label.
                Assert.True(tool.Progress.Visible);
                Assert.False(tool.Versions.Visible);
                Assert.Equal("Analyzing the TestStand " + Source2019 + " files and computing checksums...", tool.Progress.mProgressBarLabel.Text);
                gui.Until(() => tool.Main.Visible, "the main window");
                // The bar has reached 100 by the time the main window shows, and the progress
                // dialog has gone.
                Assert.Equal(100, tool.Progress.progressBar.Value);
                Assert.False(tool.Progress.Visible);
            });
            // The second run has no 2019 checksum file and has TESTSTAND_CFG_DIR set elsewhere, so
            // the scans raise messages. A Cfg file is also added to 2010.
            File.Delete(ChecksumFile);
            Write(CommonAppData("2010") + "/Cfg/x.ini", "x");
            Environment.SetEnvironmentVariable("TESTSTAND_CFG_DIR", Path.Combine(Root, "Elsewhere"));
            Gui.Run(gui =>
            {
                Tool tool = new Tool(gui);
                tool.Select(Source2019);
                // The first message box of the 2019 scan is answered by pressing Back on the
                // progress dialog while the scan is still running.
                gui.Answer = text => { Call(tool.Progress.backButton, "OnClick", EventArgs.Empty); return DialogResult.OK; };
                tool.Versions.NextButton.PerformClick();
                gui.Until(() => tool.Versions.Visible, "the version dialog");
                Assert.False(tool.Progress.Visible);
                Assert.False(tool.Main.Visible);
                // Back returns to the version dialog without the main window and resets the bar to
                // 0.
                Assert.Equal(0, tool.Progress.progressBar.Value);
                gui.Answer = text => DialogResult.OK;
                tool.Scan("2010" + Bitness);
                // Messages[0] came from the abandoned 2019 scan. The 2010 scan adds the
                // missing-checksum message and then the relocated Cfg warning.
                gui.Until(() => gui.Messages.Count == 3, "the relocated Cfg warning");
                Assert.Equal("The checksum file " + Checksum2010File + " is missing. The utility cannot tell which files changed since install.", gui.Messages[1]);
                // With no 2010 checksum file, a file's status since install can't be told.
                Assert.Equal("Unknown", tool.Cell("CommonAppData/Cfg/x.ini", SinceInstallColumn));
                Assert.Contains("It is not inside the folders this utility migrates:\n    " + CommonAppData("2010") + "\n\n", gui.Messages[2]);
            });
        }

        [Fact]
        public void MainWindowShowsStatusActionsConflictsAndDefaultChecks()
        {
            Gui.Run(gui =>
            {
                Tool tool = new Tool(gui);
                tool.Scan(Source2019);
                // AdvancedView shows files the default view hides. The root lists the three
                // migrated areas in this order.
                tool.Main.AdvancedView = true;
                Assert.Equal(new[] { "TestStandPublic", "CommonAppData", "LocalAppData" }, tool.Root.File.Files.Select(f => f.FileName));
                // Examples isn't in the tree, even in the advanced view.
                Assert.Null(tool.Row("TestStandPublic/Examples"));
                Assert.Equal("Modified", tool.Cell("TestStandPublic/Components/Models/a.txt", SinceInstallColumn));
                Assert.Equal("Identical", tool.Cell("TestStandPublic/Components/b.seq", SinceInstallColumn));
                Assert.Equal("New", tool.Cell("TestStandPublic/Components/new.txt", SinceInstallColumn));
                // The action column reflects each file's state. a.txt is read-only in the target.
                // new.txt is copied. b.seq is identical and unchecked, so it has no action.
                Assert.Equal("Overwrite read-only", tool.Cell("TestStandPublic/Components/Models/a.txt", ActionColumn));
                Assert.Equal("Copy", tool.Cell("TestStandPublic/Components/new.txt", ActionColumn));
                Assert.Equal("", tool.Cell("TestStandPublic/Components/b.seq", ActionColumn));
                Assert.Equal(CheckState.Checked, tool.Row("TestStandPublic/Components/new.txt").File.CheckState);
                // c.seq is modified and named in the 2021 conflicts file. It starts unchecked, and
                // its Conflicts cell counts one conflict on a pink background.
                Assert.Equal(CheckState.Unchecked, tool.Row("TestStandPublic/Components/c.seq").File.CheckState);
                Assert.Equal("1 conflict(s)", tool.Cell("TestStandPublic/Components/c.seq", ConflictsColumn));
                Assert.Equal("", tool.Cell("TestStandPublic/Components/b.seq", ConflictsColumn));
                bool hatch;
                HatchStyle style;
                Assert.Equal(Color.LightPink, tool.Row("TestStandPublic/Components/c.seq").GetBackgroundColor(ConflictsColumn, out hatch, out style));
                string pane = ((RichTextBox)Get(tool.Main, "mInstructionsRichTextBox")).Text;
                // The instructions pane lists the 2021 conflict with c.seq in forward slashes. The
                // 2019 conflict is absent because 2019 is the source itself.
                Assert.Contains("C2021\nFiles:\nTestStandPublic/Components/c.seq\n", pane);
                Assert.DoesNotContain("C2019", pane);
            });
        }

        [Fact]
        public void HideUnmodifiedFilesSwitchesTreesKeepingSelectionAndExpansion()
        {
            Gui.Run(gui =>
            {
                Tool tool = new Tool(gui);
                tool.Scan(Source2019);
                CheckBox hide = (CheckBox)Get(tool.Main, "mHideUnmodifiedFilesCheckBox");
                // Hiding unmodified files is on at first, so the identical i.txt and b.seq have no
                // rows.
                Assert.True(hide.Checked);
                Assert.Null(tool.Row("TestStandPublic/Identical/i.txt"));
                Assert.Null(tool.Row("TestStandPublic/Components/b.seq"));
                // c.seq is selected before the box is toggled, to check that the rebuilt tree
                // keeps the selection and the expanded folder.
                tool.Click("TestStandPublic/Components/c.seq", FilesColumn);
                Call(hide, "OnClick", EventArgs.Empty);
                Assert.True(tool.Main.AdvancedView);
                Assert.True(((MigrationToolForm.MigrationData)tool.Tree.GetRowData(tool.Tree.SelectedRows.Single())).File.FileName == "c.seq");
                Assert.True(tool.Row("TestStandPublic/Components").IsExpanded());
                Assert.NotNull(tool.Row("TestStandPublic/Identical/i.txt"));
                Assert.NotNull(tool.Row("TestStandPublic/Components/b.seq"));
                // Toggling back returns to the default view, where identical files vanish again.
                Call(hide, "OnClick", EventArgs.Empty);
                Assert.False(tool.Main.AdvancedView);
                Assert.Null(tool.Row("TestStandPublic/Components/b.seq"));
            });
        }

        [Fact]
        public void CheckingFilesAndFoldersUpdatesMixedStateActionsAndConflicts()
        {
            Gui.Run(gui =>
            {
                Tool tool = new Tool(gui);
                tool.Scan(Source2019);
                tool.Main.AdvancedView = true;
                // Checking the identical b.seq gives it the Overwrite action. Its folder then has
                // checked and unchecked files, read as Indeterminate from the numeric cell value.
                tool.Click("TestStandPublic/Components/b.seq", CheckBoxColumn);
                Assert.Equal(CheckState.Checked, tool.Row("TestStandPublic/Components/b.seq").File.CheckState);
                Assert.Equal("Overwrite", tool.Cell("TestStandPublic/Components/b.seq", ActionColumn));
                Assert.Equal((long)CheckState.Indeterminate, tool.Row("TestStandPublic/Components").GetNumericValue(new TIWValueArgs(CheckBoxColumn, ValueContext.Display)));
                // Once checked, b.seq appears in the instructions pane too.
                Assert.Contains("TestStandPublic/Components/b.seq", ((RichTextBox)Get(tool.Main, "mInstructionsRichTextBox")).Text);
                // Clicking a mixed folder unchecks all of its files. A second click checks all of
                // them, including c.seq, which started unchecked.
                tool.Click("TestStandPublic/Components", CheckBoxColumn);
                Assert.Equal(CheckState.Unchecked, tool.Row("TestStandPublic/Components/new.txt").File.CheckState);
                Assert.Equal("", tool.Cell("TestStandPublic/Components/new.txt", ActionColumn));
                tool.Click("TestStandPublic/Components", CheckBoxColumn);
                Assert.Equal(CheckState.Checked, tool.Row("TestStandPublic/Components/c.seq").File.CheckState);
                Assert.Equal(CheckState.Checked, tool.Row("TestStandPublic/Components").File.CheckState);
            });
        }

        [Fact]
        public void ContextMenuAndCtrlCCopyPathsAndExploreStartsExplorer()
        {
            string bin = Path.Combine(Root, "bin");
            // A shell script named explorer is put first on PATH. It logs its arguments, so the
            // test can see what the tool starts.
            Write(Path.Combine(bin, "explorer"), "#!/bin/sh\necho \"$@\" > \"" + bin + "/explorer.log\"\n");
            Run("chmod", "+x \"" + bin + "/explorer\"");
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                Gui.Run(gui =>
                {
                    Tool tool = new Tool(gui);
                    tool.Scan(Source2019);
                    tool.Click("TestStandPublic/Components/new.txt", FilesColumn);
                    TIWMenuAttributes menu = new TIWMenuAttributes();
                    tool.Row("TestStandPublic/Components/new.txt").GetContextMenu(menu);
                    // The fifth item, Explore Destination Path, is disabled for new.txt.
                    Assert.Equal(new[] { "Copy Source Path", "Copy Destination Path", "-", "Explore Source Path", "Explore Destination Path" }, menu.menu.MenuItems.Cast<MenuItem>().Select(m => m.Text));
                    Assert.False(menu.menu.MenuItems[4].Enabled);
                    // Copy Destination Path copies the target path. Ctrl+C on the tree copies the
                    // selected row's source path.
                    menu.menu.MenuItems[1].PerformClick();
                    Assert.Equal(Public(Target) + "/Components/new.txt", Clipboard.GetText());
                    Call(tool.Tree, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.C));
                    Assert.Equal(Public(Source2019) + "/Components/new.txt", Clipboard.GetText());
                    menu.menu.MenuItems[3].PerformClick();
                    // The script runs in its own process, so the test waits until its log has
                    // content.
                    gui.Until(() => File.Exists(bin + "/explorer.log") && File.ReadAllText(bin + "/explorer.log").Length > 0, "explorer");
                    Assert.Equal("/e,/select," + Public(Source2019) + "/Components/new.txt\n", File.ReadAllText(bin + "/explorer.log"));
                });
            }
            finally
            {
                // Restores PATH even when an assertion inside failed.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void BrowseButtonPutsTheChosenFolderInTheTextBox()
        {
            Gui.Run(gui =>
            {
                Tool tool = new Tool(gui);
                tool.Scan(Source2019);
                TextBox backupPath = (TextBox)Get(tool.Main, "mBackupPathTextBox");
                backupPath.Text = Path.Combine(Root, "Backups");
                // OtherDialog answers the folder browser: it selects the Personal node in the
                // dialog's tree view and clicks OK, so the text box should receive the Personal
                // special folder.
                gui.OtherDialog = dialog =>
                {
                    TreeView tree = Descendants(dialog).OfType<TreeView>().Single();
                    tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "Personal");
                    Descendants(dialog).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
                };
                ((Button)Get(tool.Main, "mBackupBrowseButton")).PerformClick();
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), backupPath.Text);
            });
        }

        private static System.Collections.Generic.IEnumerable<Control> Descendants(Control control)
        {
            // Every control below control, depth first, each one listed before its own children.
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        [Fact]
        public void MigrateBacksUpCopiesRedirectsAndReports()
        {
            // A 204-character file name in the target. The restore script handles it separately,
            // copying it from a numbered file under FilesForAutomatedScriptUseOnly.
            string longName = new string('x', 200) + ".txt";
            Write(Public(Target) + "/" + longName, "long");
            Gui.Run(gui =>
            {
                Tool tool = new Tool(gui);
                tool.Scan(Source2019);
                object before = tool.Tree.RootObject;
                // Yes to everything except the offer to view the report.
                gui.Answer = text => text.Contains("view the migration report") ? DialogResult.No : DialogResult.Yes;
                tool.Migrate(Path.Combine(Root, "Backups"));
                // Exactly two messages: the read-only warning naming a.txt, then the success
                // question.
                Assert.Equal(2, gui.Messages.Count);
                Assert.StartsWith("Migrating overwrites 1 read-only file(s) in TestStand " + Target + ". Continue?\n\n" + Public(Target) + "/Components/Models/a.txt", gui.Messages[0]);
                Assert.Equal("The migration completed successfully.\r\n\r\nDo you want to view the migration report?", gui.Messages[1]);
                // The tree is rebuilt after migrating.
                Assert.NotSame(before, tool.Tree.RootObject);
            });
            // Migrating created exactly one folder under Backups; Single fails otherwise.
            string backup = Directory.GetDirectories(Path.Combine(Root, "Backups")).Single();
            // The backup holds b.seq as the target had it before migrating.
            Assert.Equal("same", File.ReadAllText(backup + "/TestStandPublic/Components/b.seq"));
            string[] restore = File.ReadAllLines(backup + "/Restore TestStand " + Target + ".bat");
            // The restore batch file removes the target's public folder and copies the backed-up
            // folder back with XCOPY. For the long file name it pipes "f" into XCOPY, so the
            // destination is taken as a file.
            Assert.Equal("RD /S/Q \"" + Public(Target) + "\"", restore[1]);
            Assert.Equal("XCOPY /E/C/I/G/H/R/K/Y \"" + backup + "/TestStandPublic\" \"" + Public(Target) + "\"", restore[2]);
            Assert.Equal("echo f | XCOPY /E/C/I/G/H/R/K/Y \"" + backup + "/FilesForAutomatedScriptUseOnly/0\" \"" + Public(Target) + "/" + longName + "\"", restore.Last());
            // a.txt was overwritten despite being read-only, because the warning was answered Yes.
            Assert.Equal("changed", File.ReadAllText(Public(Target) + "/Components/Models/a.txt"));
            string step = File.ReadAllText(Public(Target) + "/Components/po.seq");
            // In po.seq, the exact source path becomes the target path and the X look-alike stays.
            // Paths inside escaped expression strings change as well.
            Assert.Contains("String Path = \"" + Public(Target) + "/Components/b.seq\"", step);
            Assert.Contains("String Other = \"" + Public(Source2019) + "X/b.seq\"", step);
            Assert.Contains("Locals.x = \\\"" + Public(Target) + "/Components\\\" + @\\\"" + Public(Target) + "/Components/c.seq\\\"", step);
            string testExec = File.ReadAllText(CommonAppData(Target) + "/Cfg/TestExec.ini");
            // In TestExec.ini, the source public path becomes %TestStandPublic% and the
            // CommonAppData path moves to the target's folder. The Program Files install path
            // becomes %TestStand%.
            Assert.Contains("String [0] = \"%TestStandPublic%Components/b.seq\"", testExec);
            Assert.Contains("String [1] = \"" + CommonAppData(Target) + "/Cfg/Types.ini\"", testExec);
            Assert.Contains("String [2] = \"%TestStand%Components/t.ini\"", testExec);
            // The report lists migrated files, files whose absolute paths were redirected, and
            // overwritten read-only files, each in its own section.
            string report = File.ReadAllText(backup + "/MigrationReport.txt");
            Assert.StartsWith("The migration completed successfully.", report);
            Assert.Contains("Migrated files:\n" + Public(Target) + "/Components/Models/a.txt\n", report);
            Assert.Contains("Files with redirected absolute paths:\n" + Public(Target) + "/Components/po.seq\n" + CommonAppData(Target) + "/Cfg/TestExec.ini\n", report);
            Assert.Contains("Overwritten read-only files:\n" + Public(Target) + "/Components/Models/a.txt\n", report);
        }

        [Fact]
        public void MigrationRefusalsAndProcessModelWarning()
        {
            // A process model file in the source, to trigger the model support warning.
            Write(Public(Source2019) + "/Components/SequentialModel.seq", "model");
            string sleeper = Path.Combine(Root, "SeqEdit");
            // A copy of sleep named SeqEdit, so a process with that name runs while Migrate is
            // clicked.
            File.Copy("/bin/sleep", sleeper);
            Gui.Run(gui =>
            {
                Tool tool = new Tool(gui);
                tool.Scan(Source2019);
                // Yes only to the read-only prompt and No to everything else, so the process model
                // question stops the migration.
                gui.Answer = text => text.StartsWith("Migrating overwrites", StringComparison.Ordinal) ? DialogResult.Yes : DialogResult.No;
                // A relative backup path is refused.
                tool.Migrate("relative/backups");
                Assert.Equal("The backup location is not a valid absolute path.", gui.Messages.Last());
                using (Process seqEdit = Process.Start(sleeper, "30"))
                {
                    // Migration is refused while the SeqEdit process runs; it is killed right
                    // after.
                    tool.Migrate(Path.Combine(Root, "Backups"));
                    seqEdit.Kill();
                }
                Assert.Equal("Close the TestStand Sequence Editor before you migrate files.", gui.Messages.Last());
                tool.Migrate(Path.Combine(Root, "Backups"));
                Assert.Equal("These process model files are migrated without their model support files ModelSupport.seq and ModelSupport2.dll:\n"
                    + "    TestStandPublic/Components/SequentialModel.seq\n\nDo you want to continue?\n", gui.Messages.Last());
                // Answering No left Backups uncreated, so nothing was written.
                Assert.False(Directory.Exists(Path.Combine(Root, "Backups")));
                // Unchecking the root unchecks every file, and Migrate then refuses.
                tool.Root.File.CheckState = CheckState.Unchecked;
                tool.Migrate(Path.Combine(Root, "Backups"));
                Assert.Equal("Select at least one file to migrate.", gui.Messages.Last());
            });
        }

        [Fact]
        public void Legacy2010ReportOptionsConvertIntoResultProcessing()
        {
            string options = CommonAppData("2010") + "/Cfg/TestStandModelReportOptions.ini";
            // A 2010 report options file whose Directory lies in 2010's CommonAppData. An empty
            // 2010 checksum file is also written.
            Write(options, "Container ReportOptions {\n    String Directory = \"" + CommonAppData("2010") + "/Reports\"\n}\n");
            Write(Checksum2010File, "");
            Gui.Run(gui =>
            {
                Tool tool = new Tool(gui);
                tool.Scan("2010" + Bitness);
                MigrationToolForm.MigrationData row = tool.Row("CommonAppData/Cfg/TestStandModelReportOptions.ini");
                // The file offers three actions and starts at Both. The dropdown is created as the
                // tree creates it for editing, and the second item's value is set as the new
                // action.
                Assert.Equal("Both", tool.Cell("CommonAppData/Cfg/TestStandModelReportOptions.ini", ActionColumn));
                var dropDown = (VariableComboBoxInputWindow)row.CreateInputWindow(new TIWCreate(ActionColumn));
                Assert.Equal(new[] { "Both", "Migrate to new options", "Copy to legacy options" }, dropDown.Items.Select(i => i.Text));
                row.SetObjectValue(new TIWValueArgs(ActionColumn, ValueContext.Display), dropDown.Items[1].Value);
                Assert.Equal("Migrate to new options", tool.Cell("CommonAppData/Cfg/TestStandModelReportOptions.ini", ActionColumn));
                // No to every question, including viewing the report.
                gui.Answer = text => DialogResult.No;
                tool.Migrate(Path.Combine(Root, "Backups"));
            });
            // Migrating to the new options writes a configuration set named after the source
            // version into ResultProcessing.cfg, with Directory redirected to the target. The
            // legacy file itself isn't copied.
            string resultProcessing = File.ReadAllText(CommonAppData(Target) + "/Cfg/ModelPlugins/ResultProcessing.cfg");
            Assert.Contains("Container Migrated from TestStand 2010" + Bitness + " {", resultProcessing);
            Assert.Contains("String Directory = \"" + CommonAppData(Target) + "/Reports\"", resultProcessing);
            Assert.False(File.Exists(CommonAppData(Target) + "/Cfg/TestStandModelReportOptions.ini"));
            // Searched for because the backup folder's name isn't known to the test.
            string report = File.ReadAllText(Directory.GetFiles(Path.Combine(Root, "Backups"), "MigrationReport.txt", SearchOption.AllDirectories).Single());
            Assert.Contains("Migrated configurations:\n" + options + " was migrated to the configuration \"Report Options\" of the set \"Migrated from TestStand 2010" + Bitness + "\".", report);
        }

        [Fact]
        public void ComputeCheckSumsWritesTheChecksumFileAndEnds()
        {
            string toolDir = Path.Combine(Root, "tool");
            // Runs a copy of the tool from Root/tool/bin. The checksum file is expected in
            // toolDir, the parent of bin.
            Directory.CreateDirectory(Path.Combine(toolDir, "bin"));
            foreach (string file in new[] { "MigrationTool.exe", "TestStandStubs.dll", "libTEFwk.so", "MigrationToolStrings.ini" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(toolDir, "bin", file));
            }
            // Both bitnesses of 2019 get files in each migrated area. Only public files outside
            // Examples should end up in the checksum file.
            foreach (string bitness in new[] { " (32-bit)", " (64-bit)" })
            {
                Write(Public("2019" + bitness) + "/Components/b.seq", "same");
                Write(Public("2019" + bitness) + "/Examples/x.txt", "example");
                Write(CommonAppData("2019" + bitness) + "/Cfg/TestExec.ini", "ini");
                Write(LocalAppData("2019" + bitness) + "/SeqEdit.xml", "<layout/>");
            }
            // Windows titled Migration Utility that already exist are recorded, so the new
            // process's window can be told apart.
            var windowsBefore = Windows("search --onlyvisible --name \"Migration Utility\"");
            using (Process tool = Process.Start(new ProcessStartInfo("mono", "\"" + toolDir + "/bin/MigrationTool.exe\" -ComputeCheckSums") { UseShellExecute = false }))
            {
                Stopwatch watch = Stopwatch.StartNew();
                string window;
                // Polls every 200 ms, for up to 30 s.
                while ((window = Windows("search --onlyvisible --name \"Migration Utility\"").Except(windowsBefore).FirstOrDefault()) == null)
                {
                    Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "the version dialog did not show");
                    System.Threading.Thread.Sleep(200);
                }
                // Gives the dialog a second to lay out before it is clicked.
                System.Threading.Thread.Sleep(1000);
                // With --shell, xdotool prints KEY=VALUE lines; only lines containing "=" are
                // parsed, giving X and Y of the window's corner.
                var geometry = Windows("getwindowgeometry --shell " + window).Where(l => l.Contains("=")).ToDictionary(l => l.Split('=')[0], l => int.Parse(l.Split('=')[1]));
                // Clicks at offset (230, 100) from the window's corner. After that, the tool is
                // expected to write the file and exit within 30 s.
                Run("xdotool", "mousemove " + (geometry["X"] + 230) + " " + (geometry["Y"] + 100) + " click 1");
                Assert.True(tool.WaitForExit(30000), "the tool did not end");
            }
            // The wildcard accepts either bitness in parentheses, and Single requires exactly one
            // such file.
            string checksums = File.ReadAllText(Directory.GetFiles(toolDir, "TestStand 19.0 (*) Public Files Checksums.txt").Single());
            Assert.Contains("TestStandPublic/Components/b.seq|" + Md5("same") + "\n", checksums);
            Assert.DoesNotContain("Examples", checksums);
            Assert.DoesNotContain("TestExec.ini", checksums);
            Assert.DoesNotContain("SeqEdit.xml", checksums);
        }

        private static string[] Windows(string xdotoolArguments)
        {
            using (Process xdotool = Process.Start(new ProcessStartInfo("xdotool", xdotoolArguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Splits on newlines, dropping empty entries, so no output gives an empty array.
                return xdotool.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        [Fact]
        public void RelocatedCfgFolderIsNamedInAWarning()
        {
            // A Cfg folder outside every migrated folder gets the full warning, which lists the
            // three migrated folders.
            string elsewhere = Path.Combine(Root, "Elsewhere", "Cfg");
            Environment.SetEnvironmentVariable("TESTSTAND_CFG_DIR", elsewhere);
            Gui.Run(gui =>
            {
                new Tool(gui).Scan(Source2019);
                gui.Until(() => gui.Messages.Count > 0, "the warning");
                Assert.Equal("The TestStand " + Source2019 + " configuration folder is not in its default location:\n    " + elsewhere + "\n\n"
                    + "It is not inside the folders this utility migrates:\n    " + Public(Source2019) + "\n    " + CommonAppData(Source2019) + "\n    " + LocalAppData(Source2019) + "\n\n\n"
                    + "Copy the files of the relocated configuration folder to TestStand " + Target + " yourself.", gui.Messages.Single());
            });
            // A Cfg folder moved inside the source CommonAppData still warns, but without the "not
            // inside" part.
            Environment.SetEnvironmentVariable("TESTSTAND_CFG_DIR", CommonAppData(Source2019) + "/Moved/Cfg");
            Gui.Run(gui =>
            {
                new Tool(gui).Scan(Source2019);
                gui.Until(() => gui.Messages.Count > 0, "the warning");
                Assert.DoesNotContain("It is not inside", gui.Messages.Single());
            });
        }

        [Fact]
        public void HelpButtonsAndF1AskForTopic9960()
        {
            Gui.Run(gui =>
            {
                Tool tool = new Tool(gui);
                // Each window's help button and its F1 handler are triggered, six requests in all,
                // and each must show the same topic message.
                tool.Versions.mHelpButton.PerformClick();
                Call(tool.Versions, "OnHelpRequested", new HelpEventArgs(Point.Empty));
                Call(tool.Progress.mHelpButton, "OnClick", EventArgs.Empty);
                Call(tool.Progress, "OnHelpRequested", new HelpEventArgs(Point.Empty));
                tool.Scan(Source2019);
                tool.Main.mHelpButton.PerformClick();
                Call(tool.Main, "OnHelpRequested", new HelpEventArgs(Point.Empty));
                Assert.Equal(Enumerable.Repeat("TestStand help topic 9960", 6), gui.Messages);
            });
        }

        [Fact]
        public void CancelOrClosingAnyWindowEndsTheProgram()
        {
            Gui.Run(gui =>
            {
                Tool tool = new Tool(gui);
                // Cancel on the version dialog ends the program's loop by itself.
                Assert.True(gui.RunsToEnd(tool.Context, () => tool.Versions.cancelButton.PerformClick()));
            });
            // 200,000 extra checksum lines keep the scan running, so the step can close the
            // progress dialog in the middle of it.
            File.AppendAllLines(ChecksumFile, Enumerable.Repeat("TestStandPublic/Components/Models/a.txt|0", 200000));
            Gui.Run(gui =>
            {
                Tool tool = new Tool(gui);
                Assert.True(gui.RunsToEnd(tool.Context, () =>
                {
                    tool.Versions.NextButton.PerformClick();
                    tool.Progress.Close();
                }));
                // Closing progress mid-scan ends the program without showing the main window.
                Assert.False(tool.Main.Visible);
            });
            // Restores the checksum file that the previous run's lines had lengthened.
            Reset();
            Gui.Run(gui =>
            {
                Tool tool = new Tool(gui);
                tool.Scan(Source2019);
                Assert.True(gui.RunsToEnd(tool.Context, () => tool.Main.Close()));
            });
        }

        [Fact]
        public void EveryWindowTextIsTranslatedWithTheVersionsFilledIn()
        {
            Gui.Run(gui =>
            {
                Tool tool = new Tool(gui);
                tool.Scan(Source2019);
                // Window titles and the group box name the source and target versions with
                // bitness.
                Assert.Equal("TestStand " + Target + " Migration Utility", tool.Versions.Text);
                Assert.Equal("Files to copy from TestStand " + Source2019 + " to TestStand " + Target, ((GroupBox)Get(tool.Main, "groupBox1")).Text);
                Assert.Equal(new[] { "", "Files", "Since Install", "Migration Action", "Conflicts" }, tool.Tree.Columns.Select(c => c.Name));
                foreach (Form form in new Form[] { tool.Versions, tool.Progress, tool.Main })
                {
                    foreach (Control control in new[] { form }.Concat(Descendants(form)))
                    {
                        // No control text may still be a bare resource tag, meaning three or more
                        // capitals, underscores or ampersands, and none may contain %.
                        Assert.DoesNotMatch("^[A-Z_&]{3,}$|%", control.Text);
                    }
                }
            });
        }
    }
}
