/*
 * Drives the application's three windows: version selection, a progress dialog and the main
 * migration form. The constructor wires shared handlers to every form, starts the engine, then
 * shows the version dialog, or exits at once if no source version was found. Clicking Next stores
 * the chosen source version and runs a background worker that builds root data through the main
 * form while the progress bar follows its percentage. When the worker completes, the run is either
 * discarded or loaded into the main form, which is then shown. The closeOnCancel flag, set before
 * each cancel request, tells the completion handler whether a cancelled run should close the
 * progress dialog or return to version selection.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.UI;
using NationalInstruments.TestStand.TSUtils;
using NationalInstruments.TestStand.Utility;
using Win32Interop;

namespace MigrationTool
{
    /// <summary>
    /// Context for the application. Creates all forms and controlls
    /// the flow between forms.
    /// 
    /// The Tool is composed out of four separate forms. One for selecting
    /// the source version, one for progress and two for the main gui.
    /// </summary>
    internal class MigrationToolAppContext : ApplicationContext
    {
        /// <summary>
        /// Runs CreateRootData off the UI thread; the handlers below rely on both its progress
        /// reporting and its cancellation support.
        /// </summary>
        private readonly BackgroundWorker checksumWorker;

        private readonly VersionSelectDlg versionSelectDlg;
        private readonly ProgressBarDlg progressBarDlg;
        private readonly MigrationToolForm migrationToolDlg;

        /// <summary>
        /// Set to true by the closing handler or to false by the Back button just before
        /// CancelAsync; RunWorkerCompleted reads it to choose between closing the progress dialog
        /// and showing the version dialog again.
        /// </summary>
        private bool closeOnCancel;

        public MigrationToolAppContext()
        {
            // Create all forms
            this.versionSelectDlg = new VersionSelectDlg();
            this.progressBarDlg = new ProgressBarDlg();
            this.migrationToolDlg = new MigrationToolForm();

            // Set buttons and forms to our own handlers
            this.versionSelectDlg.NextButton.Click += VersionSelectDlgNextBtn_Clicked;
            this.progressBarDlg.backButton.Click += ProgressDlgBackBtn_Clicked;
            // All three forms share one closing handler, so closing any of them first cancels a
            // running worker and then goes through the application exit path.
            this.versionSelectDlg.FormClosing += ClosingHandler;
            this.migrationToolDlg.FormClosing += ClosingHandler;
            this.progressBarDlg.FormClosing += ClosingHandler;
            this.progressBarDlg.cancelButton.Click += CancelHandler;
            this.versionSelectDlg.cancelButton.Click += CancelHandler;
            this.versionSelectDlg.mHelpButton.Click += HelpHandler;
            this.progressBarDlg.mHelpButton.Click += HelpHandler;
            this.migrationToolDlg.mHelpButton.Click += HelpHandler;
            this.versionSelectDlg.HelpRequested += HelpHandler;
            this.progressBarDlg.HelpRequested += HelpHandler;
            this.migrationToolDlg.HelpRequested += HelpHandler;

            // One icon, taken from the running executable, is shared by all three forms.
            var icon = WindowsFunction.GetIconAssociatedWithFile(Application.ExecutablePath);
            this.versionSelectDlg.Icon = icon;
            this.progressBarDlg.Icon = icon;
            this.migrationToolDlg.Icon = icon;

            // Each form's texts are resource keys such as "NEXT_BTN_LABEL", replaced through the
            // engine on Load; the engine is started below, before the first Show raises any Load.
            this.versionSelectDlg.Load += TranslateLoadHandler;
            this.progressBarDlg.Load += TranslateLoadHandler;
            this.migrationToolDlg.Load += TranslateLoadHandler;

            // The label is rebuilt each time the dialog becomes visible, so %SOURCE_VERSION%
            // reflects the latest selection after Back and Next.
            this.progressBarDlg.VisibleChanged += ProgressDlgSetTextHandler;

            this.checksumWorker = new BackgroundWorker();
            this.checksumWorker.WorkerReportsProgress = true;
            this.checksumWorker.WorkerSupportsCancellation = true;
            this.checksumWorker.DoWork += ChecksumWorker_DoWork;
            this.checksumWorker.RunWorkerCompleted += ChecksumWorker_RunWorkerCompleted;
            this.checksumWorker.ProgressChanged += ChecksumWorker_ProgressChanged;

            // Runs before the check below, because both the message text and ExitApplication use
            // the application manager.
            InitializeAppMgrAndEngine();

            // SupportedSourceVersions is filled once by TSVersion's static constructor from the
            // registry; an empty list leaves nothing to migrate from, so no form is shown.
            if (TSVersion.SupportedSourceVersions.Count == 0)
            {
                this.migrationToolDlg.DisplayInfoMessage(MiscUtil.RStringReplace(migrationToolDlg.mAppMgr.GetEngine(), "MIGRATION_TOOL", "ERR_NO_SOURCE_VERSIONS", Program.GetReplacements(), TSVersion.OldestSupported.DisplayVersion));
                Program.ExitApplication();
                return;
            }

            // Show the version select dialog
            this.versionSelectDlg.Show();
        }

		private void InitializeAppMgrAndEngine()
		{
            var appMgr = this.migrationToolDlg.mAppMgr;
			var engine = appMgr.GetEngine();
			User user;
			try
			{
                // Example: with a target of 21.0, an engine reporting 21.1 fails this exact check
                // but passes the Equals(21, 0, 0) family branch; an engine reporting 20.0 reaches
                // the throw.
                if (!Program.TargetVersion.Equals(engine.MajorVersion, engine.MinorVersion, engine.RevisionVersion))
                {   // Active version is not the target version, need to make sure user knows what they are doing, and if they don't, we will have to help them out. 
                    if ((engine.MajorVersion >= 5) && (Program.TargetVersion.Equals(engine.MajorVersion, engine.MinorVersion, 0)))
                    {
                        // Everything is OK if target and active are in same release (different patch levls are OK)
                    }
                    else if ((engine.MajorVersion >= 16) && (Program.TargetVersion.Equals(engine.MajorVersion, 0, 0)))
                    {
                        // Everything is OK if target and active are in same family (only difference is <major>.1, .2, .3, etc.)
                    }
                    else
                    {
                        // All other cases we need to do work for the user
                        throw new Exception("TestStand " + Program.TargetVersion.DisplayVersion + " must be the active version of TestStand to use the Migration Tool.");
                    }
                }

			    // Login is not done at start; it is handled after Start, in the code that follows.
			    appMgr.LoginOnStart = false;
			    appMgr.Start();
			}
			catch (Exception e)
			{
				// The error is shown first, then the current process is terminated.
				this.migrationToolDlg.DisplayException(e);

				// Our terminate process should terminate the process regardless. Currently, however,
				// if we are unable to connect to or find the active TestStand object, we need to terminate,
				// or the updated version of TestStand won't be able to replace the currently running one.
				WindowsFunction.TerminateProcess(System.Diagnostics.Process.GetCurrentProcess().Handle, 0);
			}

			// If a profile named "Administrator" exists, it becomes the current user without a
			// prompt; otherwise the manager's login is shown.
			user = engine.GetUserProfile("Administrator");
			if (user == null)
			{
				appMgr.Login();
			}
			else
			{
				engine.CurrentUser = engine.NewUser(user);
			}
			engine.PersistConfigFile = false;
			TSImages.Initialize(engine);
		}

		private void TranslateLoadHandler(object sender, EventArgs e)
        {
            // Only forms subscribe to this handler in the constructor, so the cast yields the
            // loading form.
            var control = sender as Control;
            MiscUtil.TranslateReplace(this.migrationToolDlg.mAppMgr.GetEngine(), "MIGRATION_TOOL", control, Program.GetReplacements());
        }

        private void ProgressDlgSetTextHandler(object sender, EventArgs e)
        {
            if (this.progressBarDlg.Visible)
            {
                this.progressBarDlg.mProgressBarLabel.Text = MiscUtil.RStringReplace(this.migrationToolDlg.mAppMgr.GetEngine(), "MIGRATION_TOOL", "PROGRESS_DLG_TEXT", Program.GetReplacements());
            }
        }

        #region Version Selection

        private void VersionSelectDlgNextBtn_Clicked(object sender, EventArgs e)
        {
            // Assigning SourceVersion also sets Program.SupportsLegacyModelConversion for versions
            // below 5.0.
            Program.SourceVersion = this.versionSelectDlg.VersionsCombo.SelectedItem as TSVersion;
            // The progress dialog takes the selection dialog's bounds, so it appears in the same
            // place and at the same size.
            this.progressBarDlg.DesktopBounds = this.versionSelectDlg.DesktopBounds;

            this.versionSelectDlg.Hide();
            StartChecksumsAndShowProgress();
        }

        #endregion
        #region Progress Display

        private void StartChecksumsAndShowProgress()
        {
            this.progressBarDlg.Show();
            // The version dialog was hidden just before, so Next cannot start a second run while
            // the worker is busy.
            this.checksumWorker.RunWorkerAsync();
        }

        private void ProgressDlgBackBtn_Clicked(object sender, EventArgs e)
        {
            // Stop checksum worker processing and show the source version selection display instead
            this.closeOnCancel = false;
            // This only requests cancellation; CreateRootData receives the worker, and the
            // completion handler then sees Cancelled with closeOnCancel false and returns to
            // version selection.
            this.checksumWorker.CancelAsync();
        }

        private void ProgressTrackerProgressHandler(object sender, ProgressReportedEventArgs e)
        {
            // The value is truncated to an int, so 42.7 percent shows as 42; ReportProgress raises
            // ProgressChanged on the UI thread, where the bar may be updated.
            this.checksumWorker.ReportProgress((int)e.TotalProgress);
        }

        #endregion
        #region BackgroundWorker event handlers

        private void ChecksumWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;

            // A new tracker for each run, so its total starts again at 0 after Back and Next.
            var progressTracker = new ProgressTracker();
            progressTracker.ProgressReported += ProgressTrackerProgressHandler;

            e.Result = this.migrationToolDlg.CreateRootData(progressTracker, worker);

            // Even when CreateRootData returns normally, a pending cancellation marks the run as
            // cancelled and its result is never used.
            if (worker.CancellationPending)
            {
                e.Cancel = true;
            }
        }

        private void ChecksumWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Cancelled)
                {
                    if (this.closeOnCancel)
                    {
                        this.progressBarDlg.Close();
                    }
                    else
                    {
                        this.progressBarDlg.Hide();
                        // Cleared so that a later run starts from an empty bar.
                        this.progressBarDlg.progressBar.Value = 0; // Reset progress bar
                        this.versionSelectDlg.Show();
                    }
                }
                else
                {
                    // The data is set before LoadForm, and the progress dialog is hidden and the
                    // main form shown before the two calls that follow.
                    this.migrationToolDlg.SetRootData(e.Result as MigrationToolForm.MigrationData);
                    this.migrationToolDlg.LoadForm();
                    this.progressBarDlg.Hide();
                    this.migrationToolDlg.Show();
                    this.migrationToolDlg.DoOperationsRequiringShownDlg();
                    this.migrationToolDlg.ShowCfgDirLocationWarningIfNeeded();
                }
            }
            catch (Exception ex)
            {
                // Reading e.Result rethrows a worker failure wrapped in a
                // TargetInvocationException; GetBaseException reports the innermost cause before
                // the application exits.
                this.migrationToolDlg.DisplayException(ex.GetBaseException());
                Program.ExitApplication();
            }
        }

        private void ChecksumWorker_ProgressChanged(object sender, ProgressChangedEventArgs args)
        {
            this.progressBarDlg.progressBar.Value = args.ProgressPercentage;
        }

        #endregion
        #region Shared Dlg Handlers
        
        private void CancelHandler(object sender, EventArgs e)
        {
            // Only button Click events are wired here, so the cast holds; closing the owning form
            // then goes through ClosingHandler.
            var button = sender as Button;
            Form form = button.FindForm();
            form.Close();
        }

        private void ClosingHandler(object sender, FormClosingEventArgs e)
        {
            // ApplicationExitCall comes from Application.Exit inside Program.ExitApplication's
            // exit handler; letting it pass keeps the shutdown from starting again.
            if (e.CloseReason != CloseReason.ApplicationExitCall)
            {
                if (this.checksumWorker.IsBusy)
                {
                    // The close is refused for now; when the worker finishes, the completion
                    // handler closes the progress dialog, which comes back here with the worker
                    // idle.
                    this.closeOnCancel = true;
                    this.checksumWorker.CancelAsync();
                    e.Cancel = true;
                    return;
                }

                // The form stays open if the application manager's Shutdown returns false.
                e.Cancel = !Program.ExitApplication();
            }
        }

        private void HelpHandler(object sender, EventArgs e)
        {
            // Every form's Help button and F1 request open the same help topic.
            TSHelpManager.DisplayHelpTopic(this.migrationToolDlg.Engine, 9960);
        }

        #endregion
    }
}
