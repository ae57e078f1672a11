using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.TSUtils;
using NationalInstruments.TestStand.Utility;
using Microsoft.Win32;
using Win32Interop;

namespace MigrationTool
{
    /// <summary>
    /// Entry point for the MigrationUtility application and contains all application-global state.
    /// 
    /// * Migration Type *
    /// 
    /// - There are two different migration types. A 'backup and restore' and a 'repair and migrate' migration.
    ///   The difference between these two types is the depth with which the customization checksum is
    ///   determined.
    ///   
    /// - In a 'backup and restore' migration the tool just checks whether the configuration directory has been
    ///   customized or not, using the file's attributes as inicators. This means a read-only file counts as
    ///   non-customized, even if it's contents are different to the standard ones.
    ///   
    /// - In a 'repair and migrate' migrationn the tool will determine the precise file contents checksum. Anything
    ///   that has a different checksum compared to the standard ones is counted as customized.
    ///   
    /// * Migration Steps *
    /// 
    /// 1. Read conflicts from conflicts.xml
    /// 2. Load all the checksums of a source version (version to migrate from) and a target version
    ///    (version to migrate to)
    /// 3. Process these data, create conflicts according to the migration type
    ///    See TestStand ASs 379495 and 379404
    /// 4. Create choice for tree view
    /// 5. Create choice for conflict
    /// 6. Depending on the migration type either just copy files (backup and restore) or migrate.
    ///    @See MigrationToolForm.OnResolveConflictsClick
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The conflict handler mode used when the globals file is read on exit.
        /// </summary>
        public const TypeConflictHandlerTypes ConflictHandler_NoActionAutoResolveEngineTypesOnly = (TypeConflictHandlerTypes)7;

        public static readonly string ConflictsFilePath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "conflicts.xml");

        /// <summary>
        /// Recomputed whenever SourceVersion is set, and true only for source versions below 5.0.
        /// </summary>
        public static bool SupportsLegacyModelConversion = false;

        /// <summary>
        /// Directory of the migration tool
        /// </summary>
        public static string ExecutableDir
        {
            get
            {
                return Path.GetDirectoryName(Application.ExecutablePath);
            }
        }

        /// <summary>
        /// Directory of the checksum files
        /// </summary>
        public static string CheckSumDir
        {
            get
            {
                // The checksum files sit in the parent of the executable's directory.
                return Path.Combine(ExecutableDir, "..");
            }
        }

        public static readonly TSVersion TargetVersion = TSVersion.Current;

        public static readonly List<string> StandardProcessModelFileNames = new List<string>() {
            "SequentialModel.seq",
            "BatchModel.seq",
            "ParallelModel.seq"
        };

        public static TSVersion SourceVersion
        {
            get
            {
                return sSourceVersion;
            }
            set
            {
                sSourceVersion = value;
                // Example: a source of 4.5 gives true, and 5.0 or 2010-era versions at 5.0 and
                // later give false.
                SupportsLegacyModelConversion = sSourceVersion.CompareTo("5.0") < 0;
            }
        }

        private static TSVersion sSourceVersion;

        /// <summary>
        /// Built fresh on each call, so it reflects the current SourceVersion. %SOURCE_VERSION% is
        /// added only once a version has been chosen.
        /// </summary>
        public static Dictionary<string, string> GetReplacements()
        {
            var replacements = new Dictionary<string, string>();
            if (SourceVersion != null)
            {
                replacements.Add("%SOURCE_VERSION%", SourceVersion.DisplayVersionWithBitness);
            }
            replacements.Add("%TARGET_VERSION%", TargetVersion.DisplayVersionWithBitness);
            return replacements;
        }

        [STAThread]
        static void Main(string[] args)
        {
            LaunchTestStandApplicationInNewDomain.LaunchProtected(MainEntryPoint, args, "TestStand Migration Utility", MiscUtil.DisplayErrorMessage, false);
        }

        private static void MainEntryPoint(string[] args)
        {
            // Set this application to check user interface rendering mode
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Hand over to the app context after intialization finished
            var applicationContext = new MigrationToolAppContext();
            // Blocks until the message loop ends, which happens through Application.Exit.
            ApplicationWrapper.Run(applicationContext);

            // Since we get COM objects owned by the main thread, the garbage collection must be done synchronously
            MiscUtil.DoSynchronousGCForCOMObjectDestruction();
        }

        /// <summary>
        /// Exits the application thoroughly.
        /// This needs to be done so that the updated tool doesn't see a TestStand process locking
        /// the files, and so that we don't have a zombie TestStand when we're gone during dynamic.
        /// </summary>
        public static bool ExitApplication()
        {
            // Subscribed before Shutdown so that the final steps run when the application manager
            // raises ExitApplication. Those steps, in order, are: reread the globals file, release
            // COM objects synchronously, then end the message loop.
            MigrationToolForm.MainForm.mAppMgr.ExitApplication += delegate
            {
                MigrationToolForm.MainForm.mAppMgr.GetEngine().GlobalsFile.ReadFile(ConflictHandler_NoActionAutoResolveEngineTypesOnly);
                MiscUtil.DoSynchronousGCForCOMObjectDestruction();
                Application.Exit();
            };
            // Returns whether shutdown proceeds. ClosingHandler cancels the form close when this
            // is false.
            return MigrationToolForm.MainForm.mAppMgr.Shutdown();
        }
    }
}
