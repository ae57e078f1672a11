/*
 * Migrates TestStand user files from the source installation (Program.SourceVersion) to the target
 * one (Program.TargetVersion). CreateRootData scans the public, common app data and local app data
 * folders into a tree of TSFile nodes. It marks each node identical, modified or new by comparing
 * checksums with a stored checksum file, attaches conflicts, and shows the tree in a property
 * panel. On the migrate click, the checked target folders are backed up with a restore batch file,
 * checked files are copied, and absolute paths inside property object files can be redirected. A
 * report is then written into the backup folder. The static MainForm set in the constructor is how
 * the nested TSFile and MigrationData classes reach the engine and resource strings.
 * CreateRootData must also run before migrating, because it fills the path lists and conflict
 * table that migration reads.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using NationalInstruments.TestStand.Utility;
using NationalInstruments.TestStand.TSUtils;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.UI;
using DragonNet;
using Timer=System.Windows.Forms.Timer;
using ApplicationException=System.ApplicationException;
using NationalInstruments.TestStand.TSDotNetControls;
using Win32Interop;
using ManagedModelSupport;

namespace MigrationTool
{
    public partial class MigrationToolForm : Form
    {
        /// <summary>
        /// Assigned in the constructor, so it always refers to the most recently constructed form;
        /// TSFile checksums, folder statuses and MigrationData all call through it.
        /// </summary>
        public static MigrationToolForm MainForm = null;

        /// <summary>
        /// Bits set by ParseCommandLine; only ComputeCheckSum exists, and it is set by the
        /// -ComputeCheckSums argument.
        /// </summary>
        [Flags]
        private enum CommandLineFlags
        {
            None = 0,
            ComputeCheckSum = 0x1
        }

        /// <summary>
        /// Tells GetSelectedPaths which path of each selected row to emit. The path kinds are
        /// tested in the order source, destination, legacy, so if several are set only the first
        /// one found is used; FirstPathOnly stops after one row.
        /// </summary>
        [Flags]
        private enum SelectedPathsOptions
        {
            SourcePath = 0x1,
            DestinationPath = 0x2,
            FirstPathOnly = 0x4,
            LegacyDestinationPath = 0x8
        }

        /// <summary>
        /// Target path length above which CopyDirectory records a file, so CreateBackup also stores
        /// a copy of it under a short numbered name.
        /// </summary>
        private const int MAX_PATH = 260;
        /// <summary>
        /// Joined under common application data and the National Instruments folder by LoadForm;
        /// the target version text in the name keeps backups for different versions apart.
        /// </summary>
        private static readonly string DefaultBackupFolderName = @"TestStand Backups\TestStand " + Program.TargetVersion.VersionForUniquification;
        /// <summary>
        /// Written into every backup folder; it deletes each backed-up top-level target folder and
        /// copies the backup back in its place.
        /// </summary>
        private static readonly string RestoreFileName = @"Restore TestStand " + Program.TargetVersion.VersionForUniquification + ".bat";
        private const string PathName = "Path";
        private const string NIFolderName = "National Instruments";
        private const string ComputeCheckSumsFlag = "-ComputeCheckSums";

        /// <summary>
        /// Created anew on each migrate click; CreateBackup and MigrateFiles append to it, a status
        /// line is inserted at its start, and it is saved as MigrationReport.txt in the backup
        /// folder.
        /// </summary>
        private StringBuilder mReportText;
        /// <summary>
        /// Set whenever a per-file error is caught and logged instead of stopping the migration; it
        /// chooses the completion text and the warning icon.
        /// </summary>
        private bool mHandledErrorMigrating;
        /// <summary>
        /// Maps each conflict to the tree nodes it names, as returned by
        /// TSRootFile.ComputeConflictStatus; ComputeAndSetConflictsText reads it to list only files
        /// that currently count as conflicting.
        /// </summary>
        private Dictionary<Conflict, List<TSFile>> mExistingConflicts;
        private CommandLineFlags mCommandLineFlags;
        /// <summary>
        /// Source folders that existed and were scanned by the last CreateRootData;
        /// ShowCfgDirLocationWarningIfNeeded checks the configured Cfg folder against them.
        /// </summary>
        private List<string> mTopLevelDirectories = new List<string>();
        /// <summary>
        /// Parallel lists filled by ComputeAbsPaths: entry i of the old list is replaced by entry i
        /// of the new list, so both lists must keep the same count and order.
        /// </summary>
        private List<string> mOldAbsPaths = new List<string>();
        private List<string> mNewAbsPaths = new List<string>();
        /// <summary>
        /// Holds the inverse of the hide-unmodified check box; TSFile reads it through
        /// MigrationData.AdvancedView to choose between its full child list and the filtered basic
        /// view list.
        /// </summary>
        private bool mAdvancedView;

        public MigrationToolForm()
        {
            // Set before InitializeComponent so that anything created during initialization can
            // already reach this form through MainForm.
            MainForm = this;
            InitializeComponent();
        }

        private void ParseCommandLine()
        {
            // Reset on every call, so each CreateRootData sees only the current process arguments.
            // The match ignores case; the program path, which comes first in the arguments, never
            // matches.
            mCommandLineFlags = CommandLineFlags.None;
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                if (string.Equals(arg, ComputeCheckSumsFlag, StringComparison.OrdinalIgnoreCase))
                    mCommandLineFlags |= CommandLineFlags.ComputeCheckSum;
            }
        }

        internal NationalInstruments.TestStand.Interop.API.Engine Engine
        {
            get
            {
                // Fetched from the application manager control on every access; nothing here
                // caches the engine.
                return mAppMgr.GetEngine();
            }
        }

        private string GetRStringFormat(string tag, params object[] args)
        {
            // Both helpers look the tag up in the MIGRATION_TOOL resource category and apply
            // Program.GetReplacements; this overload also substitutes args into the string's
            // placeholders.
            return MiscUtil.RStringReplace(Engine, "MIGRATION_TOOL", tag, Program.GetReplacements(), args);
        }

        private string GetRString(string tag)
        {
            return MiscUtil.RStringReplace(Engine, "MIGRATION_TOOL", tag, Program.GetReplacements());
        }

        string Caption
        {
            get
            {
                object found;
                // Falls back to built-in text when the resource is missing; a 64-bit process adds
                // a suffix, so every message box title shows the bitness.
                string caption = Engine.GetResourceString("MIGRATION_TOOL", "MIGRATION_TOOL", "Migration Tool", out found);
                if (Environment.Is64BitProcess)
                {
                    caption += " (64-bit)";
                }
                return caption;
            }
        }

        public void DisplayException(Exception e)
        {
            MiscUtil.DisplayException(Engine, Caption, e);
        }

        public void DisplayErrorMessage(string msg)
        {
            MiscUtil.DisplayErrorMessage(Caption, msg);
        }

        public void DisplayInfoMessage(string msg)
        {
            // Shows the message with a single OK button; used for the Cfg folder warning and for
            // the missing checksum file notice.
            MessageBox.Show(msg, Caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        private delegate DialogResult DisplayAsyncDialogDelegate(IWin32Window owner, String text, String caption, MessageBoxButtons buttons, MessageBoxIcon icon);

        // In order to display a dialog from the status callback thread, dialog must happen in other thread and caller needs to pump messages
        private IAsyncResult DisplayAsyncDialog(string text, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // The form is passed as owner, so the box is modal to it; the caller reads the
            // DialogResult through EndInvoke on the returned IAsyncResult.
            return BeginInvoke(new DisplayAsyncDialogDelegate(MessageBox.Show), new object[] { this, text, Caption, buttons, icon });
        }

        /// <summary>
        /// Each import hands back the folder as a BSTR through an out pointer that the caller owns;
        /// MarshalAndFreeOutBstr converts and frees it.
        /// </summary>
        [DllImport("TEFwk.dll", CharSet = CharSet.Ansi)]
        static extern void GetTestStandPublicDirectory(string directorySuffix, string installationVersion, bool is64Bit, out IntPtr folder);
        [DllImport("TEFwk.dll", CharSet = CharSet.Ansi)]
        static extern void GetTestStandCommonAppDataDirectory(string directorySuffix, out IntPtr folder);
        [DllImport("TEFwk.dll", CharSet = CharSet.Ansi)]
        static extern void GetTestStandLocalAppDataDirectory(string directorySuffix, out IntPtr folder);
        [DllImport("TEFwk.dll", CharSet = CharSet.Ansi)]
        static extern void GetDefaultConfigDirectory(string directorySuffix, out IntPtr folder);
        [DllImport("TEFwk.dll", CharSet = CharSet.Ansi)]
        static extern void GetConfigDirectory(string directorySuffix, string installationVersion, bool is64Bit, out IntPtr folder);

        private static string DevBuildSourcePathFixup(string path, TSVersion version)
        {
            // Only on a development build, and only for a version other than the target, is the
            // target version text in the path swapped for the source version text. This makes the
            // source side point at the older version's folders; otherwise the path is returned
            // unchanged.
            if (version == Program.TargetVersion || !TEFwk.IsDevBuild())
                return path;

            // Fix up the path to point to the previous version.
            return path.Replace(Program.TargetVersion.Version, Program.SourceVersion.Version);
        }

        private static string MarshalAndFreeOutBstr(IntPtr outBstr)
        {
            // A zero pointer gives null. Otherwise the BSTR is copied into a managed string and
            // freed, so each pointer must pass through here exactly once.
            string value = null;
            if (IntPtr.Zero != outBstr)
            {
                value = Marshal.PtrToStringBSTR(outBstr);
                Marshal.FreeBSTR(outBstr);
            }
            return value;
        }

        private static string GetPublicDirectory(TSVersion version)
        {
            // All five folder getters follow one pattern: call the native function with the
            // version's uniquification string, convert and free the BSTR, then apply the
            // development build fixup. The public and config getters also pass the installation
            // version and bitness.
            IntPtr outPath;
            GetTestStandPublicDirectory(version.VersionForUniquification, version.InstallationVersion, version.Is64Bit, out outPath);
            return DevBuildSourcePathFixup(MarshalAndFreeOutBstr(outPath), version);
        }

        private static string GetCommonAppDataDirectory(TSVersion version)
        {
            IntPtr outPath;
            GetTestStandCommonAppDataDirectory(version.VersionForUniquification, out outPath);
            return DevBuildSourcePathFixup(MarshalAndFreeOutBstr(outPath), version);
        }

        private static string GetLocalAppDataDirectory(TSVersion version)
        {
            IntPtr outPath;
            GetTestStandLocalAppDataDirectory(version.VersionForUniquification, out outPath);
            return DevBuildSourcePathFixup(MarshalAndFreeOutBstr(outPath), version);
        }

        private static string GetDefaultCfgDir(TSVersion version)
        {
            // Where Cfg would be by default. GetCfgDir gives where the installation actually keeps
            // it; ShowCfgDirLocationWarningIfNeeded compares the two.
            IntPtr outPath;
            GetDefaultConfigDirectory(version.VersionForUniquification, out outPath);
            return DevBuildSourcePathFixup(MarshalAndFreeOutBstr(outPath), version);
        }

        private static string GetCfgDir(TSVersion version)
        {
            IntPtr outPath;
            GetConfigDirectory(version.VersionForUniquification, version.InstallationVersion, version.Is64Bit, out outPath);
            return DevBuildSourcePathFixup(MarshalAndFreeOutBstr(outPath), version);
        }

        public void LoadForm()
        {
            // Any exception while setting up the backup path or the tree columns is shown, and
            // then the application exits.
            try
            {
                mBackupBrowseButton.Image = TSImages.ImageList.Images["ni_folder_opened.ico"];
                string backupPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                backupPath = LongPath.Combine(backupPath, NIFolderName);
                backupPath = LongPath.Combine(backupPath, DefaultBackupFolderName);
                mBackupPathTextBox.Text = backupPath;

                mFileTree.HeaderStyle = ColumnHeaderStyle.Nonclickable;
                // Each column carries its ColumnIDs value, which every MigrationData override
                // switches on to decide what a cell shows or edits.
                mFileTree.Columns.Add(GetRString("FILES_TO_MIGRATE"), 80, false, (int)ColumnIDs.Files, GetRString("FILES_TO_MIGRATE_TOOLTIP"));
                mFileTree.Columns.Add(GetRString("SINCE_INSTALL"), 90, false, (int)ColumnIDs.SinceInstallStatus, GetRString("SINCE_INSTALL_TOOLTIP"));
                mFileTree.Columns.Add(GetRString("MIGRATION_ACTION"), 180, true, (int)ColumnIDs.MigrationAction, GetRString("MIGRATION_ACTION_TOOLTIP"));
                mFileTree.Columns.Add(GetRString("CONFLICTS_COLUMN_HEADER"), 75, false, (int)ColumnIDs.Conflicts, GetRString("CONFLICTS_COLUMN_TOOLTIP"));

                // Inserted at index 0 after the others so it is the leftmost column, matching
                // ColumnIDs.CheckBox = 0; its header text is hidden.
                HeaderManager.Column checkBoxColumn = new HeaderManager.Column("", 30, 30, true, (int)ColumnIDs.CheckBox);
                checkBoxColumn.HiddenInHeader = true;
                mFileTree.Columns.Insert(0, checkBoxColumn);
                mFileTree.ResizeColumnsToFillControl(1, WndPropertyPanel.ResizeColumnOption.Proportional);

                foreach (HeaderManager.Column column in mFileTree.Columns)
                {
                    // Tooltips appear only when the cell text is cut off; the Files column still
                    // gives the full source path through MigrationData.GetStringValue.
                    column.ToolTipFlags = TSToolTip.TSToolTipFlags.OnlyShowIfTruncated;
                }

                mFileTree.KeyDown += new KeyEventHandler(mFileTree_KeyDown);
                // mAdvancedView starts false, so the box starts checked. The designer wires the
                // handler to Click, which setting Checked in code does not raise, so AdvancedView
                // is not reassigned here.
                mHideUnmodifiedFilesCheckBox.Checked = !AdvancedView;
            }
            catch (Exception e)
            {
                DisplayException(e);
                Program.ExitApplication();
            }
        }

        public void DoOperationsRequiringShownDlg()
        {
            // Reads mExistingConflicts, so it needs a finished CreateRootData; it writes into the
            // instructions box, which is why it waits until the dialog is shown.
            ComputeAndSetConflictsText();
        }

        private void mFileTree_KeyDown(object sender, KeyEventArgs e)
        {
            // Modifiers must equal Control exactly, so Ctrl+C and Ctrl+Insert copy the source
            // paths of all selected rows, while Ctrl+Shift+C does nothing here.
            if (e.Modifiers == Keys.Control)
            {
                if (e.KeyCode == Keys.C || e.KeyCode == Keys.Insert)
                    CopySelectedSourcePaths(sender, e);
            }
        }

        private string GetSelectedPaths(SelectedPathsOptions options)
        {
            // Emits one path per selected row, joined with line breaks. The destination option
            // gives NewDestinationPath for convertible legacy model files and DestinationPath for
            // others; the legacy option always gives DestinationPath. Two rows with SourcePath
            // give "A", a line break, then "B".
            bool sourcePath = (options & SelectedPathsOptions.SourcePath) != 0;
            bool destinationPath = (options & SelectedPathsOptions.DestinationPath) != 0;
            bool legacyDestinationPath = (options & SelectedPathsOptions.LegacyDestinationPath) != 0;
            bool firstPathOnly = (options & SelectedPathsOptions.FirstPathOnly) != 0;

            StringBuilder paths = new StringBuilder();
            foreach (int row in mFileTree.SelectedRows)
            {
                MigrationData data = (MigrationData)mFileTree.GetRowData(row);
                // A line break goes before every row but the first, so the result has no trailing
                // break.
                if (paths.Length > 0)
                    paths.AppendLine();

                if (sourcePath)
                {
                    paths.Append(data.File.FullPath);
                }
                else if (destinationPath)
                {
                    if (data.File.ConvertableLegacyModelFile)
                    {
                        TSConvertableLegacyModelFile convertFile = data.File as TSConvertableLegacyModelFile;
                        paths.Append(convertFile.NewDestinationPath);
                    }
                    else
                    {
                        paths.Append(data.File.DestinationPath);
                    }
                }
                else if (legacyDestinationPath)
                {
                    paths.Append(data.File.DestinationPath);
                }

                // Explore commands take one path, so they set this flag to stop after the first
                // selected row.
                if (firstPathOnly)
                    break;
            }

            return paths.ToString();
        }

        private void Copy(string text)
        {
            // Empty text is never put on the clipboard, and any exception from the clipboard is
            // swallowed, so a failed copy silently does nothing.
            if (text.Length > 0)
            {
                try
                {
                    Clipboard.SetText(text);
                }
                catch (Exception)
                {
                }
            }
        }

        private void CopySelectedSourcePaths(object sender, EventArgs e)
        {
            Copy(GetSelectedPaths(SelectedPathsOptions.SourcePath));
        }

        private void CopySelectedDestinationPaths(object sender, EventArgs e)
        {
            Copy(GetSelectedPaths(SelectedPathsOptions.DestinationPath));
        }

        private void CopySelectedLegacyDestinationPaths(object sender, EventArgs e)
        {
            Copy(GetSelectedPaths(SelectedPathsOptions.LegacyDestinationPath));
        }

        private void ExplorePath(string path)
        {
            try
            {
                // Explorer's /e,/select switches open a window with the given item selected; a
                // failure to start the process is shown to the user rather than thrown.
                Process process = new Process();
                process.StartInfo.FileName = "explorer";
                process.StartInfo.Arguments = "/e,/select," + path;
                process.Start();
            }
            catch (Exception e)
            {
                DisplayException(e);
            }
        }

        private void ExploreSelectedSourcePaths(object sender, EventArgs e)
        {
            ExplorePath(GetSelectedPaths(SelectedPathsOptions.SourcePath | SelectedPathsOptions.FirstPathOnly));
        }

        private void ExploreSelectedDestinationPaths(object sender, EventArgs e)
        {
            ExplorePath(GetSelectedPaths(SelectedPathsOptions.DestinationPath | SelectedPathsOptions.FirstPathOnly));
        }

        private void ExploreSelectedLegacyDestinationPaths(object sender, EventArgs e)
        {
            ExplorePath(GetSelectedPaths(SelectedPathsOptions.LegacyDestinationPath | SelectedPathsOptions.FirstPathOnly));
        }

        public ContextMenu CreateContextMenu(TSFile file)
        {
            // Built fresh on each right click. The legacy destination items appear only when the
            // clicked file is a convertible legacy model file.
            ContextMenu menu = new ContextMenu();
            // Shortcut.CtrlC only shows the key on the menu item; the key press itself is handled
            // in mFileTree_KeyDown.
            menu.MenuItems.Add(new MenuItem(GetRString("COPY_SOURCE_PATH"), new EventHandler(CopySelectedSourcePaths), Shortcut.CtrlC));
            menu.MenuItems.Add(GetRString("COPY_DESTINATION_PATH"), new EventHandler(CopySelectedDestinationPaths));
            if (file.ConvertableLegacyModelFile)
                menu.MenuItems.Add(GetRString("COPY_LEGACY_DESTINATION_PATH"), new EventHandler(CopySelectedLegacyDestinationPaths));

            // A "-" text item becomes a separator line in a WinForms menu.
            menu.MenuItems.Add("-");
            menu.MenuItems.Add(GetRString("EXPLORE_SOURCE_PATH"), new EventHandler(ExploreSelectedSourcePaths));

            MenuItem exploreDestinationItem = new MenuItem(GetRString("EXPLORE_DESTINATION_PATH"), new EventHandler(ExploreSelectedDestinationPaths));
            string destinationPath = GetSelectedPaths(SelectedPathsOptions.DestinationPath | SelectedPathsOptions.FirstPathOnly);
            // Enabled only if the first selected row's destination exists on disk at the moment
            // the menu is built, not when the item is clicked.
            exploreDestinationItem.Enabled = LongFile.Exists(destinationPath) || LongDirectory.Exists(destinationPath);
            menu.MenuItems.Add(exploreDestinationItem);

            if (file.ConvertableLegacyModelFile)
            {
                MenuItem exploreLegacyItem = new MenuItem(GetRString("EXPLORE_LEGACY_DESTINATION_PATH"), new EventHandler(ExploreSelectedLegacyDestinationPaths));
                string legacyPath = GetSelectedPaths(SelectedPathsOptions.LegacyDestinationPath | SelectedPathsOptions.FirstPathOnly);
                exploreLegacyItem.Enabled = LongFile.Exists(legacyPath) || LongDirectory.Exists(legacyPath);
                menu.MenuItems.Add(exploreLegacyItem);
            }

            return menu;
        }

        public void ShowCfgDirLocationWarningIfNeeded()
        {
            // Uses mTopLevelDirectories, so it must run after CreateRootData. Nothing is shown
            // when the source Cfg folder equals the default one; otherwise a header, an optional
            // relocation paragraph and a footer are combined into one message.
            string cfgDir = GetCfgDir(Program.SourceVersion);
            string defaultCfgDir = GetDefaultCfgDir(Program.SourceVersion);

            // The comparison ignores case, but differences in trailing separators or relative
            // parts make the paths count as different.
            if (cfgDir.Equals(defaultCfgDir, StringComparison.OrdinalIgnoreCase))
                return; // This is the default Cfg dir, no need for a warning

            // Determine whether Cfg is relocated as a subdirectory of one of the other directories
            // that appear in the migration tool
            bool cfgIsRelocatedSubdir = false;
            foreach (string topLevelDir in mTopLevelDirectories)
            {
                // The loop keeps going after a match; later iterations can only leave the flag
                // true.
                if (IsSameDirOrSubdir(topLevelDir, cfgDir))
                    cfgIsRelocatedSubdir = true;
            }

            string cfgDirWarning = GetRStringFormat("CFG_DIR_LOCATION_WARNING_HEADER", cfgDir) + "\n\n";

            // The list of scanned folders is added only when Cfg lies outside all of them, since
            // otherwise its files already appear in the tree.
            if (!cfgIsRelocatedSubdir)
            {
                StringBuilder sb = new StringBuilder();
                foreach (string topLevelDir in mTopLevelDirectories)
                {
                    sb.Append("    ").Append(topLevelDir).Append("\n");
                }
                cfgDirWarning += GetRStringFormat("CFG_DIR_LOCATION_WARNING_RELOC", sb) + "\n\n";
            }

            cfgDirWarning += GetRString("CFG_DIR_LOCATION_WARNING_FOOTER");

            DisplayInfoMessage(cfgDirWarning);
        }

        private bool IsSameDirOrSubdir(string parent, string child)
        {
            // Make sure paths end with a slash to avoid false matches for same starts paths
            if (!parent.EndsWith(LongPath.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) && !parent.EndsWith(LongPath.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                // With a trailing separator on both paths, C:\Foo\ is a prefix of C:\Foo\Bar\ but
                // not of C:\Foobar\, so a folder whose name only starts with the parent's name
                // does not match.
                parent = parent + LongPath.DirectorySeparatorChar;
            }
            if (!child.EndsWith(LongPath.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) && !child.EndsWith(LongPath.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                child = child + LongPath.DirectorySeparatorChar;
            }
            
            try
            {
                // Putting the parent in a DirectoryInfo will normalize relative paths like ..\ and remove duplicate slashes
                DirectoryInfo parentInfo = new DirectoryInfo(parent);
                DirectoryInfo childInfo = new DirectoryInfo(child);

                // Equal folders also match, because a string starts with itself; the prefix test
                // ignores case. A malformed path rejected by DirectoryInfo returns false instead
                // of throwing.
                return childInfo.FullName.StartsWith(parentInfo.FullName, StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private HashSet<string> MakeFilteredPaths(HashSet<string> filteredPaths, string sourceFolder, string[] filteredPathStrings)
        {
            // Creates a case-insensitive set on null and adds to a passed set otherwise, so calls
            // can be chained. Each entry is the full path formed from the source folder and the
            // relative string.
            if (filteredPaths == null)
                filteredPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string filteredPathString in filteredPathStrings)
            {
                // CreateFileList passes the same set down its recursion and compares it with full
                // child paths. A nested entry such as Cfg\TestExec.ini is therefore matched when
                // the Cfg folder is scanned.
                filteredPaths.Add(LongPath.Combine(sourceFolder, filteredPathString));
            }
            return filteredPaths;
        }

        public MigrationData CreateRootData(ProgressTracker tracker = null, BackgroundWorker worker = null)
        {
            // Builds a new tree on every call and returns null as soon as the worker asks to
            // cancel. The order of steps matters: scans, absolute paths, since-install status,
            // conflicts, folder roll-up, then default check states, each reading the previous
            // one's results. Progress shares of 5, 5, 5, 5 and 80 add up to 100.
            ParseCommandLine();
            mTopLevelDirectories.Clear();

            if (worker != null && worker.CancellationPending)
                return null;

            TSRootFile rootFile = new TSRootFile();
            // The root is a folder with no paths or name, so ComputeAllFolderStatuses recurses
            // into it and its own RelativePath is empty.
            rootFile.IsFolder = true;

            string srcPath = GetPublicDirectory(Program.SourceVersion);
            string destPath = GetPublicDirectory(Program.TargetVersion);
            if (LongDirectory.Exists(srcPath))
            {
                // These subfolders of the public folder are never added to the tree.
                string[] filteredPathStrings = {"Examples", "Tutorial", "AdapterSupport", "Documentation", "Setup", "LabVIEW NXG"};
                HashSet<string> filteredPaths = MakeFilteredPaths(null, srcPath, filteredPathStrings);

                // An empty file name makes the node's source and target the folders themselves.
                // The name is then set to a fixed label, which becomes the first segment of every
                // RelativePath below it and so of every key in the checksum file.
                TSFile testStandPublic = TSFile.CreateFileList(Engine, rootFile, "", srcPath, destPath, filteredPaths);
                testStandPublic.FileName = TSFile.TestStandPublicName;

                mTopLevelDirectories.Add(srcPath);
            }

            if (worker != null && worker.CancellationPending)
                return null;

            if (tracker != null)
                tracker.ReportAdditionalProgress(5);

            srcPath = GetCommonAppDataDirectory(Program.SourceVersion);
            destPath = GetCommonAppDataDirectory(Program.TargetVersion);
            if (LongDirectory.Exists(srcPath))
            {
                HashSet<string> filteredPaths = null;
                // Only in checksum mode are these Cfg files left out, so they get no line in the
                // written checksum file.
                if ((mCommandLineFlags & CommandLineFlags.ComputeCheckSum) != 0)
                {
                    string[] copyPathStrings =
                    {
                        @"Cfg\DeploymentUtilityOptions.ini", @"Cfg\TestExec.ini", @"Cfg\StartupCfg.ini",
                        @"Cfg\Adapters.cfg", @"Cfg\GeneralEngine.cfg", @"Cfg\SearchDirectories.cfg", @"Cfg\TypePalettes.cfg",
                        @"Cfg\ModelPlugins\ResultProcessing.cfg", @"Cfg\ModelPlugins\ResultProcessing.cfg.sources"
                    };
                    filteredPaths = MakeFilteredPaths(filteredPaths, srcPath, copyPathStrings);
                }

                TSFile commonAppData = TSFile.CreateFileList(Engine, rootFile, "", srcPath, destPath, filteredPaths);
                commonAppData.FileName = TSFile.CommonAppDataName;

                mTopLevelDirectories.Add(srcPath);
            }

            if (worker != null && worker.CancellationPending)
                return null;

            if (tracker != null)
                tracker.ReportAdditionalProgress(5);

            srcPath = GetLocalAppDataDirectory(Program.SourceVersion);
            destPath = GetLocalAppDataDirectory(Program.TargetVersion);
            if (LongDirectory.Exists(srcPath))
            {
                HashSet<string> filteredPaths = null;
                // Always excluded from local app data, in both normal and checksum mode.
                string[] ignoreFilePathStrings =
                {
                    "NIERDump", "CrashLogs"
                };
                filteredPaths = MakeFilteredPaths(filteredPaths, srcPath, ignoreFilePathStrings);

                if ((mCommandLineFlags & CommandLineFlags.ComputeCheckSum) != 0)
                {
                    string[] copyFilePathStrings =
                    {
                        "layout_current.bin", "SeqEdit.xml", "UserInterface.xml"
                    };
                    filteredPaths = MakeFilteredPaths(filteredPaths, srcPath, copyFilePathStrings);
                } 

                TSFile localAppData = TSFile.CreateFileList(Engine, rootFile, "", srcPath, destPath, filteredPaths);
                localAppData.FileName = TSFile.LocalAppDataName;

                mTopLevelDirectories.Add(srcPath);
            }

            if (worker != null && worker.CancellationPending)
                return null;

            if (tracker != null)
                tracker.ReportAdditionalProgress(5);

            if ((mCommandLineFlags & CommandLineFlags.ComputeCheckSum) != 0)
            {
                // Writes one "relative path|checksum" line per node for the scanned tree, then
                // asks the program to exit.
                rootFile.WriteCheckSums();
                Program.ExitApplication();
            }

            // Reads the registry and the root's direct children, so it must follow the three
            // scans.
            ComputeAbsPaths(rootFile);

            if (tracker != null)
                tracker.ReportAdditionalProgress(5);

            if (worker != null && worker.CancellationPending)
                return null;

            // Without the checksum file every node keeps FileStatus.None, shown as unknown. None
            // is not a user-modified status, so no file is checked by default, and the user is
            // told which file was expected.
            if (LongFile.Exists(TSRootFile.CheckSumFilePath))
            {
                ComputeSinceInstallFileStatus(rootFile, tracker != null ? tracker.CreateSubprocessTracker(80) : null, worker);
            }
            else
            {
                string msg = GetRStringFormat("ERR_NO_CHECKSUM_FILE", TSRootFile.CheckSumFilePath);
                DisplayInfoMessage(msg);
            }

            // Adds each conflict to the Conflicts list of the nodes it names; the tree is new, so
            // these lists start empty.
            mExistingConflicts = rootFile.ComputeConflictStatus();
            // Rolls modified and conflict flags up from files to their folders, depth first.
            rootFile.ComputeAllFolderStatuses();
            // A file is checked only when it is new or modified and has no conflicts. Each
            // assignment also refreshes the parent folders' check states and statuses.
            rootFile.SetDefaultCheckedStates();

            if (worker != null && worker.CancellationPending)
                return null;

            return new MigrationData(mFileTree, rootFile);
        }

        public void ComputeSinceInstallFileStatus(TSFile rootFile, ProgressTracker tracker = null, BackgroundWorker worker = null)
        {
            // Every node starts as New, so any file absent from the checksum file stays New.
            TSFile.ApplyToAll<TSFile.FileStatus>(rootFile, TSRootFile.SetSinceInstallFileStatus, TSFile.FileStatus.New);

            string[] lines = File.ReadAllLines(TSRootFile.CheckSumFilePath);
            for (int i = 0; i < lines.Length; ++i)
            {
                if (worker != null && worker.CancellationPending)
                    return;

                // Each line is "relativePath|checksum"; lines whose path is not in the tree are
                // skipped.
                string[] words = lines[i].Split('|');
                TSFile file = rootFile.GetFile(words[0]);
                if (file != null)
                {
                    // Folders have an empty CheckSum, and WriteCheckSums writes folder lines as
                    // "path|", so a listed folder always becomes Identical. A file's CheckSum
                    // hashes its contents on first access and is cached.
                    file.SinceInstallFileStatus = (file.CheckSum == words[1]) ? TSFile.FileStatus.Identical : TSFile.FileStatus.Modified;
                }

                if (tracker != null)
                {
                    tracker.ReportProgress(((i + 1) * 100.0) / lines.Length);
                }
            }
        }

        private void ComputeAndSetConflictsText()
        {
            // Rewrites the instructions box from scratch. A file counts as conflicting when it has
            // conflicts and is either modified or not unchecked. Because checking a file can make
            // its conflicts count, SetNumericValue calls this again after check changes in
            // advanced view.
            RichTextBox textBox = mInstructionsRichTextBox;
            Font font = textBox.SelectionFont;
            // The bold variant is made from the current selection font, which is restored after
            // each bold section.
            Font boldFont = new Font(font, FontStyle.Bold);
            textBox.Clear();

            bool displayingConflicts = false;
            // This first pass only decides whether any conflict is showing and leaves both loops
            // at the first hit.
            foreach (KeyValuePair<Conflict, List<TSFile>> keyValue in mExistingConflicts)
            {
                foreach (TSFile file in keyValue.Value)
                {
                    if (file.ConsiderToHaveConflict)
                    {
                        displayingConflicts = true;
                        break;
                    }
                }

                if (displayingConflicts)
                    break;
            }

            if (displayingConflicts)
            {
                textBox.SelectionFont = boldFont;
                textBox.AppendText(GetRString("CONFLICTS_EXPLANATION_TEXT") + "\n");
                textBox.AppendText("\n\n");
                textBox.SelectionFont = font;

                // Each conflict is listed only if at least one of its files currently counts, and
                // only those files are listed under it.
                foreach (KeyValuePair<Conflict, List<TSFile>> keyValue in mExistingConflicts)
                {
                    List<TSFile> files = new List<TSFile>();
                    foreach (TSFile file in keyValue.Value)
                    {
                        if (file.ConsiderToHaveConflict)
                            files.Add(file);
                    }

                    if (files.Count > 0)
                    {
                        textBox.SelectionFont = boldFont;
                        Conflict conflict = keyValue.Key;
                        textBox.AppendText(conflict.Description + "\n");
                        textBox.SelectionFont = font;

                        textBox.AppendText(GetRString("FILES") + ":\n");
                        // The bullet and the 10-pixel indent apply to text appended until they are
                        // reset after the file list.
                        textBox.SelectionBullet = true;
                        textBox.SelectionIndent = 10;
                        foreach (TSFile file in files)
                        {
                            textBox.AppendText(file.RelativePath + "\n");
                        }
                        textBox.SelectionBullet = false;
                        textBox.SelectionIndent = 0;
                        textBox.AppendText("\n");
                    }
                }
            }
            else
            {
                textBox.AppendText(GetRString("NO_CONFLICTS"));
            }
        }

        private void HighlightConflicts(List<Conflict> conflictsToHighlight)
        {
            // Each Find selects the first occurrence of a conflict description in the box, and the
            // selection font is then set to bold.
            foreach (Conflict conflict in conflictsToHighlight)
            {
                mInstructionsRichTextBox.Find(conflict.Description);
                mInstructionsRichTextBox.SelectionFont = new Font(mInstructionsRichTextBox.SelectionFont, FontStyle.Bold);
            }
        }

        public void SetRootData(MigrationData data)
        {
            // Assigning the root makes the panel rebuild its rows from MigrationData children.
            mFileTree.RootObject = data;
        }

        private string GetTSFolderFromRegistry(string keyName)
        {
            // Reads the Path value in the 32-bit registry view of HKEY_LOCAL_MACHINE, even from a
            // 64-bit process. A missing value throws with the resource message, in which %1
            // becomes the key name followed by \Path.
            using (Microsoft.Win32.RegistryKey localMachine = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
            using (Microsoft.Win32.RegistryKey key = localMachine.OpenSubKey(keyName))
            {
                string path = key.GetValue(PathName, null) as string;
                if (path == null)
                    throw new Exception(GetRString("ERR_NO_REG_VALUE").Replace("%1", keyName + @"\Path"));
                return path;
            }
        }

        private void ComputeAbsPaths(TSRootFile root)
        {
            // Index 0 pairs the source installation folder with the target installation folder, so
            // it is tried first. Then there is one pair per top-level node: its source FullPath
            // with its DestinationPath.
            mOldAbsPaths.Clear();
            mNewAbsPaths.Clear();
            mOldAbsPaths.Add(GetTSFolderFromRegistry(Program.SourceVersion.RegistryVersionKey));
            mNewAbsPaths.Add(GetTSFolderFromRegistry(Program.TargetVersion.RegistryVersionKey));
            foreach (TSFile file in root.Files)
            {
                mOldAbsPaths.Add(file.FullPath);
                mNewAbsPaths.Add(file.DestinationPath);
            }

            // Make sure these are no trailing slashes
            for (int i = 0; i < mOldAbsPaths.Count; i++)
            {
                // Trailing separators are trimmed so RedirectAbsolutePath's boundary check sees
                // the separator in the path being tested. For example, "C:\Old\" becomes "C:\Old",
                // so "C:\Old\x.seq" still matches.
                mOldAbsPaths[i] = mOldAbsPaths[i].TrimEnd(LongPath.DirectorySeparatorChar, LongPath.AltDirectorySeparatorChar);
                mNewAbsPaths[i] = mNewAbsPaths[i].TrimEnd(LongPath.DirectorySeparatorChar, LongPath.AltDirectorySeparatorChar);
            }
        }

        private void mBackupBrowseButton_Click(object sender, EventArgs e)
        {
            string[] filters;
            string[] outFiles;
            int flags = 643;
            int win32Flags = 2048;
            object initialFilter = 0;
            object customFilters = new string[] { };
            // Opens the engine's file dialog at the current backup path with the numeric options
            // as given. Only the first returned path is used, and the text box is left alone when
            // the dialog returns false or no paths.
            bool result = Engine.DisplayFileDialog(GetRString("BROWSE_BACKUP_TITLE"), "", mBackupPathTextBox.Text, out filters, out outFiles, flags, "", win32Flags, "", null, ref initialFilter, ref customFilters);
            if (result && outFiles.Length > 0)
            {
                mBackupPathTextBox.Text = outFiles[0];
            }
        }

        private static string ReplaceInvalidFileChars(string fileName, char ch)
        {
            // Replaces each invalid file name character with ch one for one, so the length stays
            // the same; with '.', "a/b:c" becomes "a.b.c".
            char[] invalidChars = LongPath.GetInvalidFileNameChars();
            StringBuilder fileNameBuilder = new StringBuilder(fileName);
            for (int i = 0; i < fileNameBuilder.Length; ++i)
            {
                if (Array.Exists(invalidChars, fileNameBuilder[i].Equals))
                    fileNameBuilder[i] = ch;
            }

            return fileNameBuilder.ToString();
        }

        private void CopyDirectory(string sourcePath, string destPath, List<string> longPathFiles = null)
        {
            // Copies files first, then recurses into subfolders, creating destination folders as
            // needed. Each failure is rethrown with a resource message and the original as the
            // inner exception, so the first failure stops the whole copy.
            if (!LongDirectory.Exists(destPath))
            {
                try
                {
                    LongDirectory.CreateDirectory(destPath);
                }
                catch (Exception e)
                {
                    throw new Exception(GetRStringFormat("ERR_CREATE_DIR", destPath, e.Message), e);
                }
            }

            foreach (string file in LongDirectory.GetFiles(sourcePath))
            {
                string targetFile = LongPath.Combine(destPath, LongPath.GetFileName(file));
                try
                {
                    // The length test uses the target path, but the source path is what gets
                    // recorded, so CreateBackup can copy that file again under a short name.
                    if (longPathFiles != null && targetFile.Length > MAX_PATH)
                        longPathFiles.Add(file);
                    LongFile.Copy(file, targetFile);
                }
                catch (Exception e)
                {
                    throw new Exception(GetRStringFormat("ERR_COPY_FILE", sourcePath, destPath, e.Message), e);
                }
            }

            foreach (string subDir in LongDirectory.GetDirectories(sourcePath))
            {
                string targetDir = LongPath.Combine(destPath, LongPath.GetFileName(subDir));
                CopyDirectory(subDir, targetDir, longPathFiles);
            }
        }

        private bool IsValidAbsolutePath(string path)
        {
            try
            {
                // True only for a non-empty rooted path that TEFwk accepts, and any exception from
                // the checks counts as invalid. It is used for the backup folder and for every
                // string considered for redirection.
                return path.Length > 0 && TEFwk.IsValidPath(path, false) && LongPath.IsPathRooted(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Returns true if the file was read-only
        private bool MakeWriteable(string path)
        {
            // A missing file returns false. Only the read-only bit is cleared, other attributes
            // are kept, and the result tells the caller whether to put the bit back with
            // MakeReadOnly.
            if (LongFile.Exists(path))
            {
                Win32.FileAttributes attributes = LongFile.GetAttributes(path);
                if ((attributes & Win32.FileAttributes.ReadOnly) != 0)
                {
                    LongFile.SetAttributes(path, attributes & ~Win32.FileAttributes.ReadOnly);
                    return true;
                }
            }
            return false;
        }

        private void MakeReadOnly(string path)
        {
            // Adds the read-only bit only when it is not already set, keeping the other
            // attributes.
            Win32.FileAttributes attributes = LongFile.GetAttributes(path);
            if ((attributes & Win32.FileAttributes.ReadOnly) == 0)
                LongFile.SetAttributes(path, attributes | Win32.FileAttributes.ReadOnly);
        }

        private void CreateBackup(TSRootFile rootFile, DateTime backupTime, out string backupFolder)
        {
            // The backup folder name is the short date, a space, and the short time with its
            // spaces removed, with invalid file name characters turned into dots. A second
            // migration that produces the same text fails with ERR_BACKUP_EXISTS before anything
            // is copied.
            StringBuilder backupFolderName = new StringBuilder();
            backupFolderName.Append(backupTime.ToShortDateString());
            backupFolderName.Append(" ");
            backupFolderName.Append(backupTime.ToShortTimeString().Replace(" ", ""));
            string backupFileName = ReplaceInvalidFileChars(backupFolderName.ToString(), '.');
            backupFolder = LongPath.Combine(mBackupPathTextBox.Text, backupFileName);
            if (LongDirectory.Exists(backupFolder))
                throw new Exception(GetRStringFormat("ERR_BACKUP_EXISTS", backupFolder));

            LongDirectory.CreateDirectory(backupFolder);

            List<string> longPathFilePaths = new List<string>();
            // Only checked or indeterminate top-level nodes are backed up. The copy is taken from
            // DestinationPath, which is the target content before migration, into a subfolder
            // named after the node's label.
            foreach (TSFile file in rootFile.Files)
            {
                if (file.CheckState != CheckState.Unchecked)
                {
                    string sourcePath = file.DestinationPath;
                    string backupPath = LongPath.Combine(backupFolder, file.FileName);
                    CopyDirectory(sourcePath, backupPath, longPathFilePaths);
                }
            }

            // Copy long path files to a backup folder that will be short path
            List<Tuple<string,string>> longPathFilePathsAndShortCopyPaths = new List<Tuple<string, string>>();
            // This hidden folder is created even when no long-path files were found. Each
            // long-path file is named by its index, so the first becomes
            // ...\FilesForAutomatedScriptUseOnly\0 and the next 1.
            string longPathFilesBackupFolder = LongPath.Combine(backupFolder, @"FilesForAutomatedScriptUseOnly");
            LongDirectory.CreateDirectory(longPathFilesBackupFolder);
            LongFile.SetAttributes(longPathFilesBackupFolder, LongFile.GetAttributes(longPathFilesBackupFolder) | Win32.FileAttributes.Hidden);

            for (int i = 0; i < longPathFilePaths.Count; ++i)
            {
                string shortCopyPath = LongPath.Combine(longPathFilesBackupFolder, i.ToString());
                string longPath = longPathFilePaths[i];
                // Item1 is the short copy and Item2 the original location, matching the source and
                // destination order of the later copy command.
                longPathFilePathsAndShortCopyPaths.Add(new Tuple<string, string>(shortCopyPath, longPath));
                LongFile.Copy(longPath, shortCopyPath);
            }

            mReportText.AppendLine(GetRString("RT_BACKUP_LOCATION") + backupFolder);

            StringBuilder restoreCommands = new StringBuilder();
            restoreCommands.AppendLine("@echo off");
            const string InstructionsDelete = "RT_RESTORE_INSTRUCTIONS_DELETE";
            const string InstructionsCopy = "RT_RESTORE_INSTRUCTIONS_COPY";
            string deleteFormattedString = GetRString(InstructionsDelete);
            string copyFormattedString = GetRString(InstructionsCopy);
            StringBuilder restoreInstructions = new StringBuilder();
            // Numbers the restore steps; each backed-up node uses two, delete then copy, so the
            // first node gets steps 1 and 2 and the second 3 and 4.
            int line = 0;
            for (int i = 0; i < rootFile.Files.Count; ++i)
            {
                TSFile file = rootFile.Files[i];
                if (file.CheckState != CheckState.Unchecked)
                {
                    // Copy instructions for backup log
                    restoreInstructions.AppendFormat(deleteFormattedString, ++line, file.DestinationPath);
                    string sourcePath = LongPath.Combine(backupFolder, file.FileName);
                    restoreInstructions.AppendFormat(copyFormattedString, ++line, sourcePath, file.DestinationPath);

                    // Copy commands for backup batch File
                    string removeCommand = GetRemoveCommand(file.DestinationPath);
                    string copyCommand = GetCopyCommand(sourcePath, file.DestinationPath);
                    restoreCommands.AppendLine(removeCommand);
                    restoreCommands.AppendLine(copyCommand);
                }
            }

            // Single-file copies of long-path files are appended after all folder restores, so
            // they run last in the batch file.
            foreach (Tuple<string, string> tuple in longPathFilePathsAndShortCopyPaths)
            {
                string copyCommand = GetCopyCommand(tuple.Item1, tuple.Item2, true);
                restoreCommands.AppendLine(copyCommand);
            }

            string restoreHeader = GetRStringFormat("RT_RESTORE_INSTRUCTIONS_HEADER", RestoreFileName);
            // The header is inserted at the front after the steps are built; its text names the
            // restore batch file.
            restoreInstructions.Insert(0, restoreHeader);
            mReportText.Append("\r\n" + restoreInstructions.ToString());

            // Write out restore batch file
            LongFile.WriteAllText(LongPath.Combine(backupFolder, RestoreFileName), restoreCommands.ToString());
        }

        private string GetRemoveCommand(string path)
        {
            // RD /S/Q removes the whole folder tree without asking; the path is wrapped in quotes
            // so spaces are allowed.
            return string.Format("RD /S/Q \"{0}\"", path);
        } 

        private string GetCopyCommand(string sourcePath, string destPath, bool justOneFile = false)
        {
            // /E copies subfolders including empty ones, /C continues after errors, /I treats the
            // destination as a folder, /H includes hidden and system files, and /R overwrites
            // read-only files. /K keeps attributes and /Y suppresses overwrite prompts.
            string command = string.Format("XCOPY /E/C/I/G/H/R/K/Y \"{0}\" \"{1}\"", sourcePath, destPath);
            if (justOneFile)
            {
                // If we need to copy a specific file, use this trick that gets xcopy to not
                // prompt overwrite questions, but always overwrite the file.
                command = "echo f | " + command;
            }

            return command; 
        }

        private bool IsPropertyObjectContentsFile(string path, out string objectName)
        {
            objectName = null;

            // Only the report options INI in the target's Cfg folder counts, matched as a whole
            // path ignoring case. For it, the object name ReportOptions is returned so the named
            // object can be read and written back.
            string reportOptionsFilePath = LongPath.Combine(GetCommonAppDataDirectory(Program.TargetVersion), @"Cfg\TestStandModelReportOptions.ini");
            if (string.Equals(path, reportOptionsFilePath, StringComparison.OrdinalIgnoreCase))
            {
                objectName = "ReportOptions";
                return true;
            }

            return false;
        }

        public PropertyObjectFile ReadPropertyObjectFile(string path)
        {
            // Loads all types, marking type conflicts for new GUIDs, and discards whether the
            // engine updated the file; the caller must release the returned COM object.
            int fileLoadOptions = (int)FileLoadOptions.IncludeSourcePathForIncludes;
            bool updateWritten;
            return Engine.ReadPropertyObjectFile(path, out updateWritten, TypeConflictHandlerTypes.LoadAllTypes | TypeConflictHandlerTypes.SetNewGUIDFlag, fileLoadOptions);
        }

        private static void ReleaseCOMObject<T>(ref T obj)
        {
            // Fully releases obj only when it is a COM object, then clears the caller's variable.
            // The synchronous collection runs on every call, even when obj was already null.
            if (obj != null && Marshal.IsComObject(obj))
                Marshal.FinalReleaseComObject(obj);
            obj = default(T);
            // Collect ensures that pointers in the deferred destruction contexts is cleaned up.
            MiscUtil.DoSynchronousGCForCOMObjectDestruction();
        }


        private void RedirectAbsolutePaths(string path, MigrateInfo migrateInfo)
        {
            try
            {
                // Records the path when an update was made. Any exception becomes an
                // ErrorUpdatingFiles entry (path, then the message when non-empty) and sets the
                // error flag, so one bad file does not stop migration.
                if (RedirectAbsolutePaths(path))
                    migrateInfo.UpdatedFiles.AppendLine(path);
            }
            catch (Exception e)
            {
                mHandledErrorMigrating = true;
                migrateInfo.ErrorUpdatingFiles.AppendLine(path);
                if (e.Message.Length > 0)
                    migrateInfo.ErrorUpdatingFiles.AppendLine(e.Message);
            }
        }

        // Returns true if an update was made
        private bool RedirectAbsolutePaths(string path)
        {
            // Only property object files and the report options INI are examined; any other file
            // returns false untouched.
            FileInformation info = Engine.GetFileInformation(path);
            bool isPropertyObjectFile = info.FileExists && info.IsPropertyObjectFile;
            string objectName = null;
            // The INI check runs only for files the engine does not treat as property object
            // files.
            bool isPropertyObjectContentsFile = !isPropertyObjectFile && IsPropertyObjectContentsFile(path, out objectName);

            if (isPropertyObjectFile || isPropertyObjectContentsFile)
            {
                PropertyObjectFile objFile = null;
                PropertyObject rootObj = null;
                try
                {
                    if (isPropertyObjectContentsFile)
                    {
                        // For the INI, a new empty object is created and filled from the named
                        // object stored in the file.
                        rootObj = Engine.NewPropertyObject(PropertyValueTypes.PropValType_Object, false, "", 0);
                        rootObj.ReadEx(path, objectName, 0, TypeConflictHandlerTypes.LoadAllTypes);
                    }
                    else
                    {
                        objFile = ReadPropertyObjectFile(path);
                        rootObj = objFile.Data;
                    }

                    bool changesMade = false;
                    // Every string value under the data root is passed to RedirectAbsolutePath;
                    // for property object files, each type definition is processed too.
                    MiscUtil.ApplyToAllPropertyObjects(rootObj, new MiscUtil.ApplyToPropertyObject<bool>(RedirectAbsolutePath), ref changesMade);

                    // Also recursively apply to all type definition PropertyObjects in a TypeUsageList
                    if (objFile != null)
                    {
                        TypeUsageList typeUsageList = objFile.TypeUsageList;
                        int numTypes = typeUsageList.NumTypes;
                        for (int j = 0; j < numTypes; ++j)
                        {
                            PropertyObject typeDef = typeUsageList.GetTypeDefinition(j);
                            bool localChangesMade = false;
                            MiscUtil.ApplyToAllPropertyObjects(typeDef, new MiscUtil.ApplyToPropertyObject<bool>(RedirectAbsolutePath), ref localChangesMade);
                            if (localChangesMade)
                                changesMade = true;
                        }
                    }

                    if (changesMade)
                    {
                        // The read-only bit is cleared only for the write and restored right
                        // after.
                        bool wasReadOnly = MakeWriteable(path);
                        if (isPropertyObjectContentsFile)
                        {
                            rootObj.Write(path, objectName, (int)FileSaveOptions.WriteWithUserDefinedTypes);
                        }
                        else
                        {
                            // IncChangeCount marks the file as modified, so SaveFileIfModified
                            // actually writes it.
                            objFile.IncChangeCount();
                            objFile.SaveFileIfModified(false);
                        }
                        if (wasReadOnly)
                            MakeReadOnly(path);
                    }

                    return changesMade;
                }
                finally
                {
                    // Runs on success and failure. For property object files rootObj is
                    // objFile.Data, released separately before the file itself.
                    ReleaseCOMObject(ref rootObj);
                    ReleaseCOMObject(ref objFile);
                }
            }

            return false;
        }

        private bool RedirectAbsolutePath(ref string path)
        {
            // Tries each old root in list order and rewrites the first that is a prefix ending at
            // the end of the path or at a separator, keeping the remainder. With old "C:\A" and
            // new "D:\B", "C:\A\x.seq" becomes "D:\B\x.seq" and "C:\A" becomes "D:\B", but
            // "C:\AB\x" is left alone.
            if (IsValidAbsolutePath(path))
            {
                for (int pathIndex = 0; pathIndex < mOldAbsPaths.Count; ++pathIndex)
                {
                    // Replace old path with new path
                    if (path.StartsWith(mOldAbsPaths[pathIndex], StringComparison.OrdinalIgnoreCase))
                    {
                        int oldLength = mOldAbsPaths[pathIndex].Length;
                        if (path.Length == oldLength || path[oldLength] == LongPath.DirectorySeparatorChar
                            || path[oldLength] == LongPath.AltDirectorySeparatorChar)
                        {
                            path = mNewAbsPaths[pathIndex] + path.Substring(oldLength, path.Length - oldLength);
                            return true;
                        }
                    } 
                }
            }

            return false;
        }

        private string RemoveQuotesFromUnescapedString(string str)
        {
            // Drops the first two characters and the last one, so @"C:\x" becomes C:\x;
            // AddQuotesToUnescapedString puts the @" prefix and the closing quote back.
            return str.Substring(2, str.Length - 3);
        }

        private string AddQuotesToUnescapedString(string str)
        {
            return "@\"" + str + "\"";
        }


        private void RedirectAbsolutePath(PropertyObject obj, ref bool updateMade)
        {
            // Called for every property object by ApplyToAllPropertyObjects. Plain strings are
            // tested and rewritten whole, while Expression strings are tokenized so that only
            // their string literal tokens are rewritten and the rest of the expression is kept.
            PropertyObjectType type = obj.Type;

            // Only check string values that are not disabled.

            if (type.ValueType == PropertyValueTypes.PropValType_String && ((obj.GetFlags("", 0) & 0x1) == 0))
            {
                if (type.TypeName == "Expression")
                {

                    string text = obj.GetValString("", 0);
                    if (text.Length > 0)
                    {
                        StringBuilder newText = null;
                        Expression expr = Engine.NewExpression();
                        expr.Text = text;
                        expr.Tokenize(0, 0);
                        // Tokens are walked from last to first, so a replacement that changes a
                        // token's length does not shift startPos and endPos of the earlier tokens
                        // still to be handled.
                        for (int c = expr.NumTokens - 1; c >= 0; --c)
                        {
                            TokenCode tok;
                            int startPos, endPos;
                            string tokenText;
                            expr.GetToken(c, out tok, out startPos, out endPos, out tokenText);

                            if (tok == TokenCode.UnescapedString || tok == TokenCode.FormattedString)
                            {
                                string tokenUnescapedText;
                                // Prefixed literals lose their @" wrapper, while ordinary literals
                                // are unescaped with the engine's utility; after rewriting, each
                                // form is rebuilt the same way, so the path test always sees the
                                // plain path text.
                                if (tok == TokenCode.FormattedString)
                                {
                                    tokenUnescapedText = RemoveQuotesFromUnescapedString(tokenText);
                                }
                                else
                                {
                                    tokenUnescapedText = Engine.Utility.Unescape(tokenText, (int) EscapeOptions.UrlEscape);
                                }


                                if (RedirectAbsolutePath(ref tokenUnescapedText))
                                {
                                    if (tok == TokenCode.FormattedString)
                                    {
                                        tokenUnescapedText = AddQuotesToUnescapedString(tokenUnescapedText);
                                    }
                                    else
                                    {
                                        tokenUnescapedText = Engine.Utility.Escape(tokenUnescapedText, (int) EscapeOptions.UrlEscape);
                                    }

                                    // The builder is made only on the first change, so an
                                    // expression with no matching paths is never written back.
                                    if (newText == null)
                                        newText = new StringBuilder(text);

                                    // The characters from startPos up to endPos are removed and
                                    // the new token text is inserted at startPos.
                                    newText.Remove(startPos, endPos - startPos);
                                    newText.Insert(startPos, tokenUnescapedText);
                                }
                            }
                        }

                        if (newText != null)
                        {
                            obj.SetValString("", 0, newText.ToString());
                            updateMade = true;
                        }
                    }
                }
                else
                {
                    string text = obj.GetValString("", 0);
                    if (RedirectAbsolutePath(ref text))
                    {
                        obj.SetValString("", 0, text);
                        updateMade = true;
                    }
                }
            }
        }

        bool AddMigratedFilesToReport(StringBuilder files, string tag)
        {
            // Adds a heading and the collected lines only when there are any; the result tells
            // MigrateFiles whether the section was written.
            if (files.Length > 0)
            {
                mReportText.AppendLine("\r\n" + GetRString(tag));
                mReportText.Append(files.ToString());
                return true;
            }
            return false;
        }

        private void MigrateFiles(TSRootFile rootFile)
        {
            MigrateInfo migrateInfo = new MigrateInfo();
            // The report sections are built in finally, so whatever was migrated or failed before
            // an exception still appears in the report; the exception itself still reaches
            // mMigrateButton_Click.
            try
            {
                MigrateFilesImpl(rootFile, migrateInfo);
            }
            finally
            {
                bool migratedFiles = AddMigratedFilesToReport(migrateInfo.MigratedFiles, "RT_MIGRATED_FILES");
                bool migratedModelFiles = AddMigratedFilesToReport(migrateInfo.MigratedLegacyConfigurations, "RT_MIGRATED_CONFIGURATIONS");

                if (migratedModelFiles)
                    mReportText.AppendLine("\r\n" + GetRString("RT_MIGRATED_CONFIGURATIONS_HELP"));

                // The no-files message appears only when neither plain files nor configurations
                // were migrated.
                if (!migratedFiles && !migratedModelFiles)
                    mReportText.AppendLine("\r\n" + GetRString("RT_NO_MIGRATED_FILES"));
                AddMigratedFilesToReport(migrateInfo.ErrorMigratingFiles, "RT_ERROR_MIGRATING_FILES");
                AddMigratedFilesToReport(migrateInfo.ErrorMigratingLegacyConfigurations, "RT_ERROR_MIGRATING_FILES");
                AddMigratedFilesToReport(migrateInfo.OverwrittenReadOnlyFiles, "RT_OVERWRITTEN_READ_ONLY_FILES");
                AddMigratedFilesToReport(migrateInfo.UpdatedFiles, "RT_UPDATED_FILES");
                AddMigratedFilesToReport(migrateInfo.ErrorUpdatingFiles, "RT_ERROR_UPDATING_FILES");
            }
        }

        private class MigrateInfo
        {
            /// <summary>
            /// Each builder collects the lines of one report section while MigrateFilesImpl runs.
            /// </summary>
            public StringBuilder MigratedFiles = new StringBuilder();
            public StringBuilder ErrorMigratingFiles = new StringBuilder();
            public StringBuilder OverwrittenReadOnlyFiles = new StringBuilder();
            public StringBuilder UpdatedFiles = new StringBuilder();
            public StringBuilder ErrorUpdatingFiles = new StringBuilder();
            public StringBuilder MigratedLegacyConfigurations = new StringBuilder();
            public StringBuilder ErrorMigratingLegacyConfigurations = new StringBuilder();
        }

        class TSConvertableLegacyModelFile : TSFile
        {
            public enum ModelOptionsMigrationAction
            {
                CopyToLegacy  = 0,
                MigrateToNew  = 1,        
                Both          = 2
            }

            public override bool ConvertableLegacyModelFile
            {
                get
                {
                    return true;
                }
            }

            public string NewDestinationPath { get; set; }

            /// <summary>
            /// Starts as Both, so by default the legacy copy and the new configuration are both
            /// written.
            /// </summary>
            public ModelOptionsMigrationAction MigrationActionForModelOption = ModelOptionsMigrationAction.Both;

            public bool MigrateToLegacy
            {
                get
                {
                    // Both makes MigrateToLegacy and MigrateToNew true together, so
                    // MigrateFilesImpl runs both steps.
                    return MigrationActionForModelOption == ModelOptionsMigrationAction.CopyToLegacy
                        || MigrationActionForModelOption == ModelOptionsMigrationAction.Both;
                }
            }

            public bool MigrateToNew
            {
                get
                {
                    return MigrationActionForModelOption == ModelOptionsMigrationAction.MigrateToNew
                        || MigrationActionForModelOption == ModelOptionsMigrationAction.Both;
                }
            }

            public ModelOptionsFileType FileType { get; set; }
        }

        private void MigrateLegacyToNewModelOptions(TSConvertableLegacyModelFile modelFile, MigrateInfo migrateInfo,  bool redirect)
        {
            // Only report and database options types are handled; for any other type the
            // configuration name stays empty and the options type keeps its default.
            string name = "";
            OptionsType optionsType = default(OptionsType);
            if (modelFile.FileType == ModelOptionsFileType.ReportOptions)
            {
                name = GetRString("DEFAULT_REPORT_OPTIONS_CONFIGURATION_NAME");
                optionsType = OptionsType.ReportOptions;
            }
            else if (modelFile.FileType == ModelOptionsFileType.DatabaseOptions)
            {
                name = GetRString("DEFAULT_DATABASE_OPTIONS_CONFIGURATION_NAME");
                optionsType = OptionsType.DatabaseOptions;
            }
            
            string configSetName = GetRStringFormat("DEFAULT_CONFIGURATION_SET_NAME", Program.SourceVersion);
            
            PropertyObject rootConfigsObject = null;
            try
            {

                // Reads the legacy file from its source path using the source version's format. It
                // is then written as a named configuration in a set named after the source
                // version, and the resulting configuration name is logged.
                rootConfigsObject = ConfigurationHelper.ReadConfigurationLegacyFormat(Engine, modelFile.FullPath, new Version(Program.SourceVersion.Version));

                WriteConfigurationResult result = ConfigurationHelper.WriteConfiguration(Engine, rootConfigsObject, configSetName, name, optionsType);

                string successText = GetRStringFormat("LEGACY_TO_NEW_MODEL_OPTIONS_MIGRATION_LOG", modelFile.FullPath, configSetName, result.ConfigurationName);
                migrateInfo.MigratedLegacyConfigurations.AppendLine(successText);
            }
            catch (COMException e)
            {
                // Any failure is logged with the file, the set, the configuration name and the
                // message, and the error flag is set; the COM and general cases are handled the
                // same way.
                string failMessage = GetRStringFormat("ERR_NEW_OPTIONS_MIGRATION_FAILED", modelFile.FullPath, configSetName, name, e.Message);
                migrateInfo.ErrorMigratingLegacyConfigurations.AppendLine(failMessage);

                mHandledErrorMigrating = true;

            }
            catch (Exception e)
            {
                string failMessage = GetRStringFormat("ERR_NEW_OPTIONS_MIGRATION_FAILED", modelFile.FullPath, configSetName, name, e.Message);
                migrateInfo.ErrorMigratingLegacyConfigurations.AppendLine(failMessage);
                mHandledErrorMigrating = true;
            }
            finally
            {
                ReleaseCOMObject(ref rootConfigsObject);
            }
            
            // Redirection of NewDestinationPath runs after the try, even when writing the
            // configuration failed.
            if (redirect)
                RedirectAbsolutePaths(modelFile.NewDestinationPath, migrateInfo);
        }

        private static string AppendSeparatorIfNeeded(string path)
        {
            // Only the primary separator is tested; the trailing separator keeps prefix matches in
            // ReplaceTypePalettePathsWithMacros at folder boundaries.
            if (!path.EndsWith(LongPath.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                path = path + LongPath.DirectorySeparatorChar;
            return path;
        }

        private void ReplaceTypePalettePathsWithMacros(TSFile file)
        {
            // Replace absolute paths in the type palette include and exclude lists with path macros.
            if (file.FileName.Equals("TestExec.ini", StringComparison.OrdinalIgnoreCase) || file.FileName.Equals("TypePalettes.cfg", StringComparison.OrdinalIgnoreCase)) 
            {
                var engine = MainForm.Engine;
                var info = engine.GetFileInformation(file.DestinationPath);

                if (info.IsPropertyObjectFile && (info.PropertyObjectFileType == PropertyObjectFileTypes.PropertyObjectFileType_Generic || info.PropertyObjectFileType == PropertyObjectFileTypes.PropertyObjectFileType_TypePaletteDefinitionFile))
                {
                    bool dirty = false;

                    var targetPublicDir = AppendSeparatorIfNeeded(GetPublicDirectory(Program.TargetVersion));
                    var targetInstallDir = AppendSeparatorIfNeeded(GetTSFolderFromRegistry(Program.TargetVersion.RegistryVersionKey));

                    var keysAndFormattedPaths = new[]
                    {
                        new Tuple<string, string>(targetPublicDir, "%TestStandPublic%"),
                        new Tuple<string, string>(targetInstallDir, "%TestStand%"),
                    };

                    var paletteFile = MainForm.ReadPropertyObjectFile(file.DestinationPath);

                    foreach (string listName in new[] { "Include", "Exclude" })
                    {
                        string path = "TypePalettes." + listName;
                        if (paletteFile.Data.Exists(path, 0))
                        {
                            var list = paletteFile.Data.GetPropertyObject(path, 0);
                            int elementCount = list.GetNumElements(); 

                            for (int i = 0; i < elementCount; i++)
                            {
                                // The entry is read again for each prefix, so an entry already
                                // changed by the first prefix is tested in its new form.
                                foreach (var item in keysAndFormattedPaths)
                                {
                                    var oldPath = list.GetValStringByOffset(i, 0);

                                    if (oldPath.StartsWith(item.Item1, StringComparison.OrdinalIgnoreCase))
                                    {
                                        var newPath = item.Item2 + oldPath.Substring(item.Item1.Length);
                                        list.SetValStringByOffset(i, 0, newPath);
                                        dirty = true;
                                    }
                                }
                            }
                        }
                    }

                    // The file is saved only when some entry changed, and is released in both
                    // cases.
                    if (dirty)
                    {                            
                        paletteFile.IncChangeCount();
                        paletteFile.SaveFileIfModified(false);
                    }

                    ReleaseCOMObject(ref paletteFile);
                }
            }
        }


        private void MigrateFile(TSFile file, MigrateInfo migrateInfo, bool readonlyTargetFile, bool redirect)
        {
            // Overwrites the destination with the source; exceptions go up to MigrateFilesImpl,
            // which logs them.
            LongFile.Copy(file.FullPath, file.DestinationPath, true);
            if (readonlyTargetFile)
                migrateInfo.OverwrittenReadOnlyFiles.AppendLine(file.DestinationPath);
            // Redirection runs on the copy, before the type palette macros are applied to that
            // same copy.
            if (redirect)
                RedirectAbsolutePaths(file.DestinationPath, migrateInfo);

            ReplaceTypePalettePathsWithMacros(file);



            migrateInfo.MigratedFiles.AppendLine(file.DestinationPath);     
        }

        private void MigrateFilesImpl(TSFile file, MigrateInfo migrateInfo)
        {
            // Walks the full child list rather than the current view and skips only unchecked
            // nodes, so indeterminate folders are entered and their checked children migrate.
            if (file.CheckState == CheckState.Unchecked)
                return;

            if (file.IsFolder)
            {
                // The root has an empty DestinationPath and only recurses. A missing folder is
                // created, replacing a file that has the same name, and is listed as migrated.
                if (file.DestinationPath.Length > 0 && !LongDirectory.Exists(file.DestinationPath))
                {
                    if (LongFile.Exists(file.DestinationPath))
                        LongFile.Delete(file.DestinationPath);
                    LongDirectory.CreateDirectory(file.DestinationPath);
                    migrateInfo.MigratedFiles.AppendLine(file.DestinationPath);
                }

                foreach (TSFile child in file.Files)
                {
                    MigrateFilesImpl(child, migrateInfo);
                }
            }
            else
            {
                // The read-only bit of an existing destination is cleared first so the copy can
                // overwrite it; wasReadOnly is what puts the path into the overwritten read-only
                // section.
                bool wasReadOnly = MakeWriteable(file.DestinationPath);

                try
                {
                    // If destination location is a folder, delete it
                    if (LongDirectory.Exists(file.DestinationPath))
                        LongDirectory.Delete(file.DestinationPath, true);

                    // For convertible files the legacy copy and the new configuration run
                    // independently according to the chosen action; with Both, the copy runs
                    // first.
                    if (file.ConvertableLegacyModelFile)
                    {
                        TSConvertableLegacyModelFile convertFile = file as TSConvertableLegacyModelFile;
                        
                        if (convertFile.MigrateToLegacy)
                            MigrateFile(file, migrateInfo, wasReadOnly, mRedirectPathsCheckBox.Checked);

                        if (convertFile.MigrateToNew)
                        {
                            MigrateLegacyToNewModelOptions(convertFile, migrateInfo, mRedirectPathsCheckBox.Checked);
                        }

                    }
                    else
                    {
                        MigrateFile(file, migrateInfo, wasReadOnly, mRedirectPathsCheckBox.Checked);
                    }
                }
                catch (Exception e)
                {
                    // Any failure for this file is logged with its source path and message, and
                    // the walk continues with the next file.
                    mHandledErrorMigrating = true;
                    migrateInfo.ErrorMigratingFiles.AppendLine(file.FullPath);
                    if (e.Message.Length > 0)
                        migrateInfo.ErrorMigratingFiles.AppendLine(e.Message);
                }
            }
        }
        
        private TSRootFile RootFile
        {
            get
            {
                // Null when the panel has no MigrationData root or when its file is not a
                // TSRootFile.
                MigrationData data = mFileTree.RootObject as MigrationData;
                if (data == null)
                    return null;

                return data.File as TSRootFile;
            }
        }

        private void mMigrateButton_Click(object sender, EventArgs e)
        {
            TSRootFile rootFile = RootFile;
            bool createdBackup = false;
            string reportFilePath = null;
            string completionMessage = null;

            // Stops with a message when nothing is checked, when SeqEdit or TestExec is running,
            // or when the backup path is not a valid absolute path. It then offers the read-only
            // and process model warnings, each of which can cancel. Files are touched only after
            // the backup succeeds.
            if (rootFile.CheckState == CheckState.Unchecked)
            {
                MessageBox.Show(this, GetRString("NO_FILES_SELECTED"), Caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            if (Process.GetProcessesByName("SeqEdit").Length > 0)
            {
                MessageBox.Show(this, GetRString("ERR_SEQEDIT_RUNNING"), Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (Process.GetProcessesByName("TestExec").Length > 0)
            {
                MessageBox.Show(this, GetRString("ERR_TESTEXEC_RUNNING"), Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (!IsValidAbsolutePath(mBackupPathTextBox.Text))
            {
                MessageBox.Show(this, GetRString("ERR_BACKUP_FOLDER_NOT_VALID"), Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                mBackupPathTextBox.Focus();
                return;
            }

            using (new AutoWaitCursor())
            {
                // Warn user about read-only files that will be overwritten
                List<String> overwriteSP1FileList = new List<string>();
                // Collects the DestinationPath of every checked or indeterminate node, folders
                // included, that was read-only in the target.
                rootFile.GetOverwriteReadOnlySP1FileList(overwriteSP1FileList);
                if (overwriteSP1FileList.Count > 0)
                {
                    string overwriteSP1Files = GetRStringFormat("OVERWRITE_READONLY_SP1_FILES", overwriteSP1FileList.Count);
                    // Over 21 entries, the list is cut to 20 plus a more-files line, so 30 entries
                    // show 20 paths and that line, while exactly 21 are all shown.
                    if (overwriteSP1FileList.Count > 21)
                    {
                        overwriteSP1FileList.RemoveRange(20, overwriteSP1FileList.Count - 20);
                        overwriteSP1FileList.Add(GetRString("MORE_READONLY_FILES"));
                    }
                    StringBuilder overWriteFilesString = new StringBuilder();
                    foreach (string file in overwriteSP1FileList)
                    {
                        overWriteFilesString.AppendLine(file);
                    }
                    overwriteSP1Files += overWriteFilesString.ToString();
                    if (MessageBox.Show(this, overwriteSP1Files, Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                        return;
                }

                MigrationAnalysis analysis = AnalyzeMigration(rootFile);
                if (!DisplayAnalysis(analysis))
                    return;

                try
                {
                    // The report and error flag are reset per click, so earlier runs do not leak
                    // into this report.
                    mReportText = new StringBuilder();
                    mHandledErrorMigrating = false;

                    DateTime date = DateTime.Now;
                    mReportText.AppendLine(GetRString("RT_MIGRATION_TIME") + date);

                    mReportText.AppendLine(GetRString("RT_REDIRECT_PATHS") + GetRString(mRedirectPathsCheckBox.Checked ? "RT_ENABLED" : "RT_DISABLED"));

                    string backupFolder;
                    // If the backup throws, nothing is migrated and createdBackup stays false, so
                    // no report file is written and the tree is not rebuilt.
                    CreateBackup(rootFile, date, out backupFolder);
                    createdBackup = true;

                    reportFilePath = LongPath.Combine(backupFolder, "MigrationReport.txt");

                    MigrateFiles(rootFile);

                    string reportResult = mHandledErrorMigrating ? "RT_MIGRATION_COMPLETE_BUT_ERRORS" : "RT_MIGRATION_SUCCESS";
                    completionMessage = GetRString(reportResult) + "\r\n\r\n";
                    // The status line is inserted at the top after everything else was appended.
                    mReportText.Insert(0, completionMessage);
                }
                catch (Exception ex)
                {
                    string rtError = GetRStringFormat("RT_ERROR", ex.Message);
                    // The error text also goes to the top of the report; after a successful
                    // backup, the report is still saved in finally.
                    mReportText.Insert(0, rtError);
                    DisplayException(ex);
                    mHandledErrorMigrating = true;
                }
                finally
                {
                    if (createdBackup)
                    {
                        try
                        {
                            LongFile.WriteAllText(reportFilePath, mReportText.ToString());
                        }
                        catch (Exception ex)
                        {
                            DisplayException(ex);
                            mHandledErrorMigrating = true;
                        }
                    }
                }

                if (createdBackup)
                    SetRootData(CreateRootData()); 
            }

            // The completion text is set only when migration returned normally; Yes opens the
            // report with its associated program.
            if (completionMessage != null && reportFilePath != null)
            {
                string msg = completionMessage + GetRString("RT_VIEW_REPORT_PROMPT");
                MessageBoxIcon icon =  mHandledErrorMigrating ? MessageBoxIcon.Warning : MessageBoxIcon.Information;
                var result = MessageBox.Show(this, msg, Caption, MessageBoxButtons.YesNo, icon);
                if (result == DialogResult.Yes)
                    Process.Start(reportFilePath);
            }
        }

        private MigrationAnalysis AnalyzeMigration(TSRootFile rootFile)
        {
            MigrationAnalysis analysis = new MigrationAnalysis();
            AnalyzeMigration(rootFile, analysis);
            return analysis;
        }

        private MigrationAnalysis AnalyzeMigration(TSFile rootFile, MigrationAnalysis analysis)
        {
            // Walks the active view recursively, skipping unchecked nodes, and judges each folder
            // on its own. A checked standard process model is reported when ModelSupport.seq or
            // ModelSupport2.dll in that same folder is not also checked. For example, a folder
            // with a checked model and ModelSupport.seq but not the DLL reports the model.
            List<string> standardModelPaths = new List<string>();
            bool modelSupportSeqMigrated = false;
            bool modelSupport2DllMigrated = false;
            foreach (TSFile file in rootFile.ActiveViewFiles)
            {
                if (file.CheckState == CheckState.Unchecked)
                    continue;

                if (!file.IsFolder)
                {
                    if (file.FileName.Equals("ModelSupport.seq", StringComparison.OrdinalIgnoreCase))
                        modelSupportSeqMigrated = true;
                    else if (file.FileName.Equals("ModelSupport2.dll", StringComparison.OrdinalIgnoreCase))
                        modelSupport2DllMigrated = true;
                    else
                    {
                        foreach (string standardModelName in Program.StandardProcessModelFileNames)
                        {
                            if (file.FileName.Equals(standardModelName, StringComparison.OrdinalIgnoreCase))
                            {
                                standardModelPaths.Add(file.RelativePath);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    AnalyzeMigration(file, analysis);
                }
            }

            if (standardModelPaths.Count > 0 && (!modelSupport2DllMigrated || !modelSupportSeqMigrated))
            {
                analysis.DefaultProcessModelsWithoutSupportFiles.AddRange(standardModelPaths);
            }

            return analysis;
        }

        private bool DisplayAnalysis(MigrationAnalysis analysis)
        {
            bool proceed = true;
            // Returns true without asking when nothing was flagged; otherwise it lists the model
            // paths indented one per line and proceeds only on Yes.
            if (analysis.DefaultProcessModelsWithoutSupportFiles.Count > 0)
            {
                StringBuilder warning = new StringBuilder();
                string filenames = "    " + String.Join("\n    ", analysis.DefaultProcessModelsWithoutSupportFiles);

                warning.AppendLine(GetRStringFormat("WARN_NAME_PROCESS_MODEL", filenames));
                warning.AppendLine();
                warning.AppendLine(GetRString("CONTINUE_PROMPT"));
                proceed = MessageBox.Show(warning.ToString(), Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
            }
            return proceed;
        }

        private List<TSFile> GetSelectedFiles()
        {
            // Captures the selection as TSFile nodes rather than rows, because the rows are
            // rebuilt when the view changes.
            List<TSFile> filesToSelect = new List<TSFile>();

            foreach (int row in mFileTree.SelectedRows)
            {
                MigrationData selectedData = mFileTree.GetRowData(row) as MigrationData;
                filesToSelect.Add(selectedData.File);
            }

            return filesToSelect;
        }

        private void SetSelectedFiles(List<TSFile> files)
        {
            MigrationData rootData = mFileTree.RootObject as MigrationData;
            mFileTree.SelectedRows.Clear();

            foreach (TSFile file in files)
            {
                // Each file maps to the deepest shown row along its path, so a file hidden in the
                // new view selects its nearest shown ancestor.
                MigrationData data = rootData.GetDeepestExistingDataByPath(file.RelativePath);
                if (data != null)
                    mFileTree.SelectedRows.Add(data.GetRow());
            }
        }

        public bool AdvancedView
        {
            get
            {
                return mAdvancedView;
            }
            set
            {
                // Does nothing when the value is unchanged. Otherwise it saves the focus column,
                // selection, scroll position and expanded nodes, switches the view, then restores
                // them onto the rebuilt rows.
                if (mAdvancedView == value)
                    return;

                using (new WndPropertyPanel.AutoUpdate(mFileTree))
                {
                    MigrationData data = mFileTree.RootObject as MigrationData;
                    TSRootFile rootFile = (TSRootFile) data.File;
                    int focusColumn = mFileTree.FocusCellColumnIndex;
                    List<TSFile> selectedFiles = GetSelectedFiles();
                    Point point = mFileTree.ScrollPosition;
                    MigrationData.ExpandedState expandedState = data.GetExpandedState();
                
                    mAdvancedView = value;
                    // The cached basic view lists are cleared on every node because check states
                    // may have changed since they were built; GetBasicViewFiles rebuilds them on
                    // demand.
                    rootFile.InvalidateBasicViewFile();
                    // Assigning the same root again makes the panel rebuild its rows from the new
                    // child lists.
                    mFileTree.RootObject = data;
                  
                    data.SetExpandedState(expandedState);
                    mFileTree.ScrollPosition = point;

                    SetSelectedFiles(selectedFiles);
                    if (mFileTree.SelectedRows.IsAnyRowSelected)
                        mFileTree.SetFocusCell(mFileTree.SelectedRows.LastSelectedRow, focusColumn);
                }
            }
        }

        private void mHideUnmodifiedFilesCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // A checked box means unmodified files are hidden, which is the basic view.
            AdvancedView = !mHideUnmodifiedFilesCheckBox.Checked;
        }
    }
}
