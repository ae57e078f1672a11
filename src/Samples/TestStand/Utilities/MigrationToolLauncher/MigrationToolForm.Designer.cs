using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using DragonNet;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Utility;
using NationalInstruments.TestStand.TSUtils;
using Win32Interop;
using ManagedModelSupport;

namespace MigrationTool
{
    partial class MigrationToolForm
    {
        public NationalInstruments.TestStand.Interop.UI.Ax.AxApplicationMgr mAppMgr;
        public Button mHelpButton;

        private enum ColumnIDs
        {
            CheckBox = 0,
            Files,
            SinceInstallStatus,
            MigrationAction,
            Conflicts
        }

        public class TSFile
        {
            public enum FileStatus
            {
                None,
                Identical,
                New,
                Modified
            }

            public delegate void FunctionToApply(TSFile file);
            public delegate void FunctionToApply<T>(TSFile file, T value);

            public const string TestStandPublicName = "TestStandPublic";
            public const string CommonAppDataName = "CommonAppData";
            public const string LocalAppDataName = "LocalAppData";

            public virtual bool ConvertableLegacyModelFile
            {
                get
                {
                    return false;
                }
            }

            public bool IsFolder;
            public FileStatus SinceInstallFileStatus;
            // Status in target folder/file before migration
            public bool FileExistsInTarget;
            public bool ReadOnlyInSource;
            public bool ReadOnlyInTarget;

            public string FullPath = "";
            public string DestinationPath = "";
            public string FileName = "";
            private TSFile mParent;
            private List<TSFile> mBasicViewFiles;
            private List<Conflict> mConflicts = new List<Conflict>();
            private List<TSFile> mFiles = new List<TSFile>();
            private CheckState mCheckState = CheckState.Unchecked;
            private int mImageIndex = -1;
            private const string FolderImageKey = "Folder";
            private const string NoExtensionImageKey = "NoExt";

            public bool IsUserModified
            {
                get
                {
                    return SinceInstallFileStatus == FileStatus.Modified || SinceInstallFileStatus == FileStatus.New;
                }
            }

            public List<Conflict> Conflicts
            {
                get
                {
                    return mConflicts;
                }
            }

            public bool ConsiderToHaveConflict
            {
                get
                {
                    return Conflicts.Count > 0 && (IsUserModified || CheckState != CheckState.Unchecked);
                }
            }

            public string RelativePath
            {
                get
                {
                    if (Parent == null)
                        return FileName;
                    return LongPath.Combine(Parent.RelativePath, FileName);
                }
            }

            public ReadOnlyCollection<TSFile> Files
            {
                get
                {
                    return mFiles.AsReadOnly();
                }
            }

            // When MigrationData.AdvancedView is false, this includes pertinent children
            public ReadOnlyCollection<TSFile> BasicViewFiles
            {
                get
                {
                    return GetBasicViewFiles().AsReadOnly();
                }
            }

            private List<TSFile> GetBasicViewFiles()
            {
                if (mBasicViewFiles == null)
                {
                    mBasicViewFiles = mFiles.GetRange(0, mFiles.Count);
                    for (int i = mBasicViewFiles.Count - 1; i >= 0; --i)
                    {
                        TSFile file = mBasicViewFiles[i];
                        if (file.CheckState == CheckState.Unchecked)
                        {
                            if (file.IsFolder)
                            {
                                if (file.GetBasicViewFiles().Count == 0 && Parent != null && file.SinceInstallFileStatus != FileStatus.New)
                                    mBasicViewFiles.RemoveAt(i);
                            }
                            else
                            {
                                if (file.SinceInstallFileStatus == FileStatus.Identical)
                                    mBasicViewFiles.RemoveAt(i);
                            }
                        }
                    }
                }
                return mBasicViewFiles;
            }

            protected static void InvalidateBasicViewFileImpl(TSFile file)
            {
                file.mBasicViewFiles = null;
            }


            // When MigrationData.AdvancedView is false, this is equivalent to BasicViewFiles
            // Otherwise, it's equivalent to Files
            public ReadOnlyCollection<TSFile> ActiveViewFiles
            {
                get
                {
                    return ActiveFileList.AsReadOnly();
                }
            }

            private List<TSFile> ActiveFileList
            {
                get
                {
                    return MigrationData.AdvancedView ? mFiles : GetBasicViewFiles();
                }
            }

            public TSFile Parent
            {
                get
                {
                    return mParent;
                }

                set
                {
                    if (mParent != null)
                        mParent.mFiles.Remove(this);
                    mParent = value;
                    if (mParent != null)
                    {
                        mParent.mFiles.Add(this);
                        mParent.RefreshCheckStateFromChildren();
                    }
                }
            }

            public bool IsInActiveView
            {
                get
                {
                    return Parent.ActiveViewFiles.Contains(this);
                }
            }

            public CheckState CheckState
            {
                get
                {
                    return mCheckState;
                }

                set
                {
                    if (mCheckState != value)
                    {
                        SetCheckStateImpl(value);
                        if (Parent != null)
                        {
                            Parent.RefreshCheckStateFromChildren();
                            Parent.ComputeFolderAndParentFolderStatuses();
                        }
                    }
                }
            }

            private void SetCheckStateImpl(CheckState checkState)
            {
                mCheckState = checkState;
                foreach (TSFile child in ActiveFileList)
                {
                child.SetCheckStateImpl(checkState);
                }

                // When AdvancedView is false, set the checkstates in the hidden advanced view appropriately
                if (!MigrationData.AdvancedView)
                    RefreshCheckStateFromChildren();
            }

            private void RefreshCheckStateFromChildren()
            {
                if (mFiles.Count > 0)
                {
                    CheckState newCheckState = mFiles[0].CheckState;
                    for (int i = 1; i < mFiles.Count; i++)
                    {
                        if (newCheckState != mFiles[i].CheckState)
                        {
                            newCheckState = CheckState.Indeterminate;
                            break;
                        }
                    }

                    if (newCheckState != mCheckState)
                    {
                        mCheckState = newCheckState;
                        if (Parent != null)
                            Parent.RefreshCheckStateFromChildren();
                    }
                }
            }

            public static ImageList sImageList = new ImageList();

            public int ImageIndex
            {
                get
                {
                    if (mImageIndex < 0)
                    {
                        string key;
                        if (IsFolder)
                        {
                            key = FolderImageKey;
                        }
                        else
                        {
                            key = LongPath.GetExtension(FileName);
                            if (key.Length == 0)
                                key = NoExtensionImageKey;
                        }

                        mImageIndex = sImageList.Images.IndexOfKey(key);
                        if (mImageIndex < 0)
                        {
                            if (key == FolderImageKey)
                            {
                                Image folderImage = TSImages.ImageList.Images["ni_folder.ico"];
                                sImageList.Images.Add(key, folderImage); 
                            }
                            else
                            {
                                Icon icon = WindowsFunction.GetIconAssociatedWithFile(this.FullPath);
                                if (icon != null)
                                {
                                    sImageList.Images.Add(key, icon);
                                }
                                else
                                {
                                    Image blankFileImage = TSImages.ImageList.Images["ni_blank.ico"];
                                    sImageList.Images.Add(key, blankFileImage);
                                }
                            }

                            mImageIndex = sImageList.Images.IndexOfKey(key);

                            
                        }
                    }

                    return mImageIndex;
                }
            }

            private bool CouldBeCreatedOnLaunch(string path, out string fileExt)
            {
                string filename = LongPath.GetFileName(path).ToLowerInvariant();
                fileExt = LongPath.GetExtension(filename);

                // Be careful not to add anything that couldn't possibly be saved before this Migration Tool release
                return fileExt.Equals(".ini", StringComparison.OrdinalIgnoreCase)
                       || filename.Equals("seqedit.xml", StringComparison.OrdinalIgnoreCase) ||
                       filename.Equals("customrules.tsarules", StringComparison.OrdinalIgnoreCase) ||
                       filename.Equals("myanalyzerproject.tsaproj", StringComparison.OrdinalIgnoreCase);
            }

            private string mCheckSum;

            public string CheckSum
            {
                get
                {
                    if (mCheckSum == null)
                    {
                        if (IsFolder)
                        {
                            mCheckSum = "";
                        }
                        else
                        {
                            byte[] output = null;

                            // On application launch, TestStand migrates TSEngine's Cfg files, TestExec.ini,
                            // and SeqEdit.xml by a system of saving, loading, and resaving the file using a private API.
                            // This will prevent migration because a checksum of a property object file in memory doesn't
                            // match its checksum on disk --- even when they're the same. For these few files, we will
                            // generate a hash from a serialized scripting string representation of the file
                            string fileExt;
                            if (CouldBeCreatedOnLaunch(FullPath, out fileExt))
                            {
                                Engine engine = MigrationToolForm.MainForm.Engine;
                                FileInformation info = engine.GetFileInformation(FullPath);

                                try
                                {
                                    if (info.IsPropertyObjectFile)
                                    {
                                        PropertyObjectFile objFile = null;
                                        try
                                        {
                                            objFile = MigrationToolForm.MainForm.ReadPropertyObjectFile(FullPath);
                                            objFile.Path = "";

                                            // The data section of .tsaproj files can contain some per-user settings. We need to zero them
                                            // out before computing the checksum
                                            if (fileExt == ".tsaproj")
                                            {
                                                try
                                                {
                                                    PropertyObject dataObject = objFile.Data.GetPropertyObject("data", 0);

                                                    dataObject.SetValString("PathAtLastWrite", 0, "");
                                                    dataObject.SetValNumber("FileVersion", 0, 0);
                                                    dataObject.SetValNumber("MinimumCompatibleFileVersion", 0, 0);
                                                    dataObject.DeleteSubProperty("AnalysisStatus", 0);
                                                }
                                                catch (Exception)
                                                {
                                                }
                                            }

                                            PropertyObject[] rootObjects = {(PropertyObject)objFile};
                                            int options = unchecked((int) 0x80000000); // Native::kSerializePropertyObject_EncodeType = 0x80000000
                                            string serObjStr = engine.SerializeObjects(rootObjects, options);
                                            UnicodeEncoding encoding = new UnicodeEncoding();
                                            output = MiscUtil.HashAlgorithm.ComputeHash(encoding.GetBytes(serObjStr));
                                        }
                                        finally
                                        {
                                            ReleaseCOMObject(ref objFile);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    MigrationToolForm mainForm = MigrationToolForm.MainForm;

                                    string msg = mainForm.GetRStringFormat("ERROR_PARSING_PROPERTY_OBJECT_FILE", FullPath, e.Message);
                                    string warning = mainForm.GetRString("WARNING");
                                    MessageBox.Show(mainForm, msg, mainForm.Caption + ":  " + warning, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                }
                            }

                            // In all other cases, fall back to computing checksum from file contents
                            if (output == null)
                            {
                                using (FileStream stream = File.OpenRead(FullPath))
                                {
                                    output = MiscUtil.HashAlgorithm.ComputeHash(stream);
                                }
                            }

                            mCheckSum = BitConverter.ToString(output).Replace("-", string.Empty);
                        }

                    }
                    return mCheckSum;
                }
            }

            public void GetOverwriteReadOnlySP1FileList(List<string> fileList)
            {
                if (CheckState == CheckState.Unchecked)
                    return;

                if (ReadOnlyInTarget)
                {
                    fileList.Add(DestinationPath);
                }

                foreach (TSFile child in Files)
                {
                    child.GetOverwriteReadOnlySP1FileList(fileList);
                }
                
            }

            public void ComputeAllFolderStatuses()
            {
                if (IsFolder)
                {
                    // Depth first traversal to visit subfolders and files
                    foreach (TSFile child in Files)
                    {
                        child.ComputeAllFolderStatuses();
                    }

                    ComputeFolderStatusFromImmediateChildren();
                }
            }

            public void ComputeFolderAndParentFolderStatuses()
            {
                if (!IsFolder) return;

                ComputeFolderStatusFromImmediateChildren();
                if (Parent != null)
                    Parent.ComputeFolderAndParentFolderStatuses();
            }

            public void ComputeFolderStatusFromImmediateChildren()
            {
                if (!IsFolder)
                    return;

                bool hasModifiedDescendant = false;
                bool hasConflictingDescendant = false;

                foreach (TSFile child in Files)
                {
                    // Modification status
                    if (child.IsUserModified)
                    {
                        hasModifiedDescendant = true;
                    }

                    // Conflict Status
                    if (child.ConsiderToHaveConflict)
                    {
                        hasConflictingDescendant = true;
                    }
                }


                if (hasModifiedDescendant)
                {
                    SinceInstallFileStatus = FileStatus.Modified;
                }

                Conflicts.Clear();
                if (hasConflictingDescendant)
                {
                    Conflicts.Add(new Conflict(MigrationToolForm.MainForm.GetRString("GENERIC_FOLDER_CONFLICT"), null));
                }
            }

            private int FindByName(string name)
            {
                for (int i = 0; i < mFiles.Count; ++i)
                {
                    if (mFiles[i].HasThisName(name))
                        return i;
                }
                return -1;
            }

            private bool HasThisName(string fileName)
            {
                return String.Equals(FileName, fileName, StringComparison.OrdinalIgnoreCase);
            }

            public TSFile GetFile(string relativePath)
            {
                var files = relativePath.Split(new char[] {LongPath.DirectorySeparatorChar, LongPath.AltDirectorySeparatorChar}, StringSplitOptions.RemoveEmptyEntries);
                TSFile cur = this;
                foreach (string file in files)
                {
                    int idx = cur.FindByName(file);
                    if (idx < 0)
                        return null;
                    cur = cur.mFiles[idx];
                }
               return cur;
            }

            public static void ApplyToAll<T>(TSFile file, FunctionToApply<T> func, T value)
            {
                func(file, value);
                foreach (TSFile child in file.Files)
                {
                    ApplyToAll(child, func, value);
                }
            }

            public static void ApplyToAll(TSFile file, FunctionToApply func)
            {
                func.Invoke(file);
                foreach (TSFile child in file.Files)
                {
                    ApplyToAll(child, func);
                }
            }

            public static TSFile CreateFileList(Engine engine, TSFile parent, string fileName, string sourcePath, string targetPath, ISet<string> filteredPaths = null)
            {
                sourcePath = LongPath.Combine(sourcePath, fileName);
                targetPath = LongPath.Combine(targetPath, fileName);

                TSFile file = null;

                ModelOptionsFileType fileType = ModelOptionsUtil.GetModelOptionsFileType(fileName);

                if (Program.SupportsLegacyModelConversion)
                {
                    if (fileType == ModelOptionsFileType.DatabaseOptions || fileType == ModelOptionsFileType.ReportOptions)
                    {
                        TSConvertableLegacyModelFile newfile = new TSConvertableLegacyModelFile();
                        newfile.FileType = fileType;
                        newfile.DestinationPath = targetPath;
                        newfile.NewDestinationPath = NativeMethodsWrap.GetResultProcessingConfigurationFilePath(engine);

                        if (fileType == ModelOptionsFileType.DatabaseOptions)
                        {
                            newfile.DestinationPath = ModelOptionsUtil.GetLegacyDatabaseOptionsFilePath(engine, ConfigurationHelper.GetTestStandCurrentVersion(engine));
                        }

                        file = newfile;
                    }
                    else
                    {
                        file = new TSFile();
                        file.DestinationPath = targetPath;
                    }
                }
                else
                {
                    file = new TSFile();
                    file.DestinationPath = targetPath;
                }

                file.FullPath = sourcePath;
                file.FileName = fileName;
                file.IsFolder = LongDirectory.Exists(sourcePath);
                file.ReadOnlyInSource = (LongFile.GetAttributes(sourcePath) & Win32.FileAttributes.ReadOnly) != 0;
                file.FileExistsInTarget = LongDirectory.Exists(targetPath) || LongFile.Exists(targetPath);
                file.ReadOnlyInTarget = file.FileExistsInTarget && ((LongFile.GetAttributes(targetPath) & Win32.FileAttributes.ReadOnly) != 0);

                if (file.IsFolder)
                {
                    List<String> paths = new List<string>();
                    paths.AddRange(LongDirectory.GetDirectories(sourcePath));
                    paths.AddRange(LongDirectory.GetFiles(sourcePath));
                    foreach (string path in paths)
                    {
                        if (filteredPaths == null || !filteredPaths.Contains(path))
                        {
                            bool ignorePath = false;
                            try
                            {
                                Win32.FileAttributes attributes = LongFile.GetAttributes(path);

                                ignorePath |= (attributes & Win32.FileAttributes.Offline) != 0;
                                ignorePath |= (attributes & Win32.FileAttributes.Hidden) != 0;
                                ignorePath |= path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase);
                            }
                            catch (Exception)
                            {
                            }
                            if (!ignorePath)
                            {
                                string relPath = path.Remove(0, sourcePath.Length + 1); //+1 for trailing slash
                                CreateFileList(engine, file, relPath, sourcePath, targetPath, filteredPaths);
                            }
                        }
                    }
                }

                file.Parent = parent;

                return file;
            }
        }

        class TSRootFile : TSFile
        {
            private static string GetChecksumFileName(TSVersion version)
            {
                string bitnessSuffix = "";
                if (version.CompareTo("14.0") >= 0)
                {
                    bitnessSuffix = version.Is64Bit ? " (64-bit)" : " (32-bit)";
                }
                
                return "TestStand " + version.VersionWithoutPatch + bitnessSuffix + " Public Files Checksums.txt";
            }

            public static string CheckSumFilePath
            {
                get
                {
                    return LongPath.Combine(Program.CheckSumDir,
                        GetChecksumFileName(Program.SourceVersion));
                }
            }

            public void WriteCheckSums()
            {
                StringBuilder all = new StringBuilder();
                ApplyToAll(this, AddCheckSum, all);
                LongFile.WriteAllText(CheckSumFilePath, all.ToString());
            }

            private static void AddCheckSum(TSFile file, StringBuilder checkSums)
            {
                checkSums.AppendLine(file.RelativePath + "|" + file.CheckSum);
            }

            public Dictionary<Conflict, List<TSFile>> ComputeConflictStatus()
            {
                Dictionary<Conflict, List<TSFile>> conflicts = new Dictionary<Conflict, List<TSFile>>();
                foreach (Conflict conflict in Conflict.GetAllConflicts())
                {
                    foreach (string filePath in conflict.Files)
                    {
                        TSFile file = GetFile(filePath);
                        if (file != null)
                        {
                            file.Conflicts.Add(conflict);

                            List<TSFile> fileList;
                            if (!conflicts.TryGetValue(conflict, out fileList))
                            {
                                fileList = new List<TSFile>();
                                conflicts.Add(conflict, fileList);
                            }
                            fileList.Add(file);
                        }
                    }
                }

                return conflicts;
            }

            public static void SetSinceInstallFileStatus(TSFile file, TSFile.FileStatus status)
            {
                file.SinceInstallFileStatus = status;
            }

            public void SetDefaultCheckedStates()
            {
                ApplyToAll(this, SetDefaultCheckedState);
            }
            
            public static void SetDefaultCheckedState(TSFile file)
            {
                if (!file.IsFolder)
                {
                    if (!file.ConsiderToHaveConflict && file.IsUserModified)
                        file.CheckState = CheckState.Checked;
                    else
                        file.CheckState = CheckState.Unchecked;
                }
            }

            public void InvalidateBasicViewFile()
            {
                ApplyToAll(this, InvalidateBasicViewFileImpl);
            }
        }

        public class MigrationData : Data
        {
            private WndPropertyPanel mFileTree;
            public TSFile File;

            public static bool AdvancedView
            {
                get
                {
                    return MigrationToolForm.MainForm.AdvancedView;
                }
            }

            public MigrationData(WndPropertyPanel fileTree, TSFile file)
            {
                mFileTree = fileTree;
                File = file;
            }

            public override int GetNumChildren()
            {
                return File.ActiveViewFiles.Count;
            }

            public override Data CreateChildData(int num)
            {
                return new MigrationData(mFileTree, File.ActiveViewFiles[num]);
            }

            public override string GetStringValue(TIWValueArgs args)
            {
                switch ((ColumnIDs)args.ColumnID)
                {
                    case ColumnIDs.Files:
                        if (args.ValueContext == ValueContext.ToolTip)
                        {
                            args.ValueContext = ValueContext.EditInfo;
                            return File.FullPath;
                        }
                        return File.FileName;
                    case ColumnIDs.SinceInstallStatus:
                        switch (File.SinceInstallFileStatus)
                        {
                            case TSFile.FileStatus.Identical:
                                return MigrationToolForm.MainForm.GetRString("IDENTICAL");
                            case TSFile.FileStatus.Modified:
                                return MigrationToolForm.MainForm.GetRString("MODIFIED");
                            case TSFile.FileStatus.New:
                                return MigrationToolForm.MainForm.GetRString("NEW");
                            case TSFile.FileStatus.None:
                                return MigrationToolForm.MainForm.GetRString("UNKNOWN");
                        }
                        break;
                    case ColumnIDs.MigrationAction:
                        // Don't display a migration action string if file is not checked
                        if (File.CheckState == CheckState.Unchecked)
                        {
                            return "";
                        }
                        // Migration actions for legacy to new options is only active if file is checked to migration
                        else if (File.ConvertableLegacyModelFile)
                        {
                            switch (((TSConvertableLegacyModelFile) File).MigrationActionForModelOption)
                            {
                                case TSConvertableLegacyModelFile.ModelOptionsMigrationAction.MigrateToNew:
                                    return MigrationToolForm.MainForm.GetRString("MIGRATION_ACTION_TO_NEW");                                   
                                case TSConvertableLegacyModelFile.ModelOptionsMigrationAction.CopyToLegacy:
                                    return MigrationToolForm.MainForm.GetRString("MIGRATION_ACTION_TO_LEGACY");                                    
                                case TSConvertableLegacyModelFile.ModelOptionsMigrationAction.Both:
                                    return MigrationToolForm.MainForm.GetRString("MIGRATION_ACTION_BOTH");                                    
                                default:
                                    return "";              
                            }

                        }
                        else
                        {                           
                            if (File.FileExistsInTarget)
                            {
                                if (File.IsFolder && LongDirectory.Exists(File.DestinationPath))
                                {
                                    return MigrationToolForm.MainForm.GetRString("COPY");
                                }
                                else if (File.ReadOnlyInTarget)
                                {
                                    return MigrationToolForm.MainForm.GetRString("OVERWRITE_READONLY");
                                }
                                else
                                {
                                    return MigrationToolForm.MainForm.GetRString("OVERWRITE");
                                }
                            }
                            return MigrationToolForm.MainForm.GetRString("COPY");
                        }

                    case ColumnIDs.Conflicts:
                        if (File.ConsiderToHaveConflict)
                        {
                            if (args.ValueContext == ValueContext.ToolTip)
                            {
                                StringBuilder allDescriptions = new StringBuilder();
                                for (int i = 0; i < File.Conflicts.Count; ++i)
                                {
                                    if (i != 0)
                                        allDescriptions.AppendLine("--");
                                    allDescriptions.AppendLine(File.Conflicts[i].Description);
                                }
                                return allDescriptions.ToString();
                            }
                            else
                            {
                                if (File.IsFolder)
                                    return MigrationToolForm.MainForm.GetRString("CONFLICTS_COLUMN_TEXT_FOR_FOLDER");
                                else
                                    return MigrationToolForm.MainForm.GetRStringFormat("CONFLICTS_COLUMN_TEXT", File.Conflicts.Count);
                            }
                        }
                        return "";
                }
                return base.GetStringValue(args);
            }

            public override Color GetBackgroundColor(int columnId, out bool useHatchBrush, out System.Drawing.Drawing2D.HatchStyle hatchStyle)
            {
                if (columnId == (int)ColumnIDs.SinceInstallStatus)
                {
                    useHatchBrush = false;
                    hatchStyle = System.Drawing.Drawing2D.HatchStyle.Horizontal;
                    switch (File.SinceInstallFileStatus)
                    {
                        case TSFile.FileStatus.New:
                            return Color.PaleGreen;
                        case TSFile.FileStatus.Modified:
                            return Color.LightCyan;
                    }
                }
                else if (columnId == (int)ColumnIDs.Conflicts)
                {
                    if (File.ConsiderToHaveConflict)
                    {
                        useHatchBrush = false;
                        hatchStyle = System.Drawing.Drawing2D.HatchStyle.Horizontal;
                        return Color.LightPink;
                    }
                }
                
                return base.GetBackgroundColor(columnId, out useHatchBrush, out hatchStyle);
            }

            public override long GetNumericValue(TIWValueArgs args)
            {
                if (args.ColumnID == (int)ColumnIDs.CheckBox)
                {
                    return (int)File.CheckState;
                }
                else
                {
                    return base.GetNumericValue(args);
                }
            }

            public override bool SetNumericValue(TIWValueArgs args, long dwValue)
            {
                if (args.ColumnID == (int)ColumnIDs.CheckBox)
                {
                    File.CheckState = (CheckState)dwValue;
                    if (MigrationToolForm.MainForm.AdvancedView)
                    {
                        File.ComputeFolderStatusFromImmediateChildren();
                        MigrationToolForm.MainForm.ComputeAndSetConflictsText();
                    }
                    mFileTree.Invalidate();
                    return true;
                }

                return base.SetNumericValue(args, dwValue);
            }

            public override bool SetObjectValue(TIWValueArgs args, object itemData)
            {
                if (args.columnId == (int)ColumnIDs.MigrationAction)
                {
                    (File as TSConvertableLegacyModelFile).MigrationActionForModelOption = (TSConvertableLegacyModelFile.ModelOptionsMigrationAction)itemData;
                    return true;
                }

                return base.SetObjectValue(args, itemData);
            }

            public override InputWindow CreateInputWindow(TIWCreate createStruct)
            {
                switch ((ColumnIDs)createStruct.ColumnID)
                {
                    case ColumnIDs.CheckBox:
                        return new CheckBoxInputWindow(createStruct);
                    case ColumnIDs.MigrationAction:
                        if (File.ConvertableLegacyModelFile)
                        {
                            string newString = MigrationToolForm.MainForm.GetRString("MIGRATION_ACTION_TO_NEW");
                            string legacyString = MigrationToolForm.MainForm.GetRString("MIGRATION_ACTION_TO_LEGACY");

                            string bothString = MigrationToolForm.MainForm.GetRString("MIGRATION_ACTION_BOTH");
                            TIWDropListArgs comboArgs = new TIWDropListArgs(new ValuePair[]
                            {
                                new ValuePair(bothString, TSConvertableLegacyModelFile.ModelOptionsMigrationAction.Both),
                                new ValuePair(newString, TSConvertableLegacyModelFile.ModelOptionsMigrationAction.MigrateToNew),
                                new ValuePair(legacyString, TSConvertableLegacyModelFile.ModelOptionsMigrationAction.CopyToLegacy)

                            });

                            return new NationalInstruments.TestStand.TSDotNetControls.VariableComboBoxInputWindowEx(createStruct, comboArgs, new TIWElementArgs(0, 1, 0));
                        }
                        break;
                }

                return base.CreateInputWindow(createStruct);
            }

            public override void MessageItem(ref TIWMsg msg)
            {
                switch ((ColumnIDs)msg.ColumnID)
                {
                    case ColumnIDs.CheckBox:
                        CheckBoxInputWindow.GetSink().Message(ref msg);
                        break;
                    case ColumnIDs.Files:
                        IconTextInputWindow.GetSink().Message(ref msg);
                        break;
                    case ColumnIDs.SinceInstallStatus:
                        TextInputWindow.GetSink().Message(ref msg);
                        break;
                    case ColumnIDs.MigrationAction:
                        if (File.ConvertableLegacyModelFile)
                        {
                            VariableComboBoxInputWindow.GetSink().Message(ref msg);
                        }
                        else
                        {
                            DragonNet.TextInputWindow.GetSink().Message(ref msg);
                        }
                        break;
                    case ColumnIDs.Conflicts:
                        TextInputWindow.GetSink().Message(ref msg);
                        break;
                }
            }

            public override void GetImages(TIWImageArgs args)
            {
                if (args.ColumnID == (int)ColumnIDs.Files)
                {
                    args.ImageList = TSFile.sImageList;
                    args.ImageIndices.Add(File.ImageIndex);
                    return;
                }
                base.GetImages(args);
            }

            public override bool ExpandAll()
            {
                Expand();
                if (this.CanExpandAll())
                {
                    int numChildren = this.GetNumChildren();
                    for (int i = 0; i < numChildren; ++i)
                        this.GetChild(i).ExpandAll();
                }

                return true;
            }

            public MigrationData GetChildByFile(TSFile file)
            {
                int numChildren = this.GetNumChildren();
                for (int i = 0; i < numChildren; ++i)
                {
                    MigrationData data = (MigrationData) this.GetChild(i);
                    if (data.File == file)
                        return data;
                }

                return null;
            }

            public class ExpandedState
            {
                public TSFile File;
                public List<ExpandedState> ExpandedChildren = new List<ExpandedState>();

                public ExpandedState(TSFile file)
                {
                    File = file;
                }
            }

            public ExpandedState GetExpandedState()
            {
                ExpandedState state = new ExpandedState(File);
                int numChildren = this.GetNumChildren();
                for (int i = 0; i < numChildren; ++i)
                {
                    MigrationData data = (MigrationData)this.GetChild(i);
                    if (data.IsExpanded())
                        state.ExpandedChildren.Add(data.GetExpandedState());
                }

                return state;
            }

            public void SetExpandedState(ExpandedState state)
            {
                foreach (var expandedChildState in state.ExpandedChildren)
                {
                    MigrationData child = GetChildByFile(expandedChildState.File);
                    if (child != null)
                    {
                        child.Expand();
                        child.SetExpandedState(expandedChildState);
                    }
                }
            }

            // Returns deepest existing data by path, which will always at least be 'this'
            public MigrationData GetDeepestExistingDataByPath(string relativePath)
            {
                List<TSFile> filePathStack = new List<TSFile>();
                for (TSFile curFile = File.GetFile(relativePath); curFile != null && curFile != File; curFile = curFile.Parent)
                {
                    filePathStack.Insert(0, curFile);
                }

                MigrationData curData = this;
                foreach (TSFile file in filePathStack)
                {
                    MigrationData childData = curData.GetChildByFile(file);
                    if (childData == null)
                        break;

                    curData = childData;
                }

                return curData;
            }

            public override void GetContextMenu(TIWMenuAttributes menuAttr)
            {
                menuAttr.menu = MigrationToolForm.MainForm.CreateContextMenu(File);
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;
        
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MigrationToolForm));
            this.mSplitContainer = new System.Windows.Forms.SplitContainer();
            this.mHelpButton = new System.Windows.Forms.Button();
            this.mAppMgr = new NationalInstruments.TestStand.Interop.UI.Ax.AxApplicationMgr();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.mHideUnmodifiedFilesCheckBox = new System.Windows.Forms.CheckBox();
            this.mFileTree = new DragonNet.WndPropertyPanel();
            this.mRedirectPathsCheckBox = new System.Windows.Forms.CheckBox();
            this.mMigrateButton = new System.Windows.Forms.Button();
            this.mBackupBrowseButton = new System.Windows.Forms.Button();
            this.mBackupPathTextBox = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.mInstructionsRichTextBox = new System.Windows.Forms.RichTextBox();
            this.label2 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.mSplitContainer)).BeginInit();
            this.mSplitContainer.Panel1.SuspendLayout();
            this.mSplitContainer.Panel2.SuspendLayout();
            this.mSplitContainer.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mAppMgr)).BeginInit();
            this.SuspendLayout();
            // 
            // mSplitContainer
            // 
            this.mSplitContainer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mSplitContainer.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.mSplitContainer.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.mSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.mSplitContainer.Name = "mSplitContainer";
            // 
            // mSplitContainer.Panel1
            // 
            this.mSplitContainer.Panel1.Controls.Add(this.mHelpButton);
            this.mSplitContainer.Panel1.Controls.Add(this.mAppMgr);
            this.mSplitContainer.Panel1.Controls.Add(this.groupBox1);
            this.mSplitContainer.Panel1.Controls.Add(this.mRedirectPathsCheckBox);
            this.mSplitContainer.Panel1.Controls.Add(this.mMigrateButton);
            this.mSplitContainer.Panel1.Controls.Add(this.mBackupBrowseButton);
            this.mSplitContainer.Panel1.Controls.Add(this.mBackupPathTextBox);
            this.mSplitContainer.Panel1.Controls.Add(this.label1);
            // 
            // mSplitContainer.Panel2
            // 
            this.mSplitContainer.Panel2.Controls.Add(this.mInstructionsRichTextBox);
            this.mSplitContainer.Panel2.Controls.Add(this.label2);
            this.mSplitContainer.Panel2MinSize = 0;
            this.mSplitContainer.Size = new System.Drawing.Size(1072, 545);
            this.mSplitContainer.SplitterDistance = 698;
            this.mSplitContainer.TabIndex = 0;
            // 
            // mHelpButton
            // 
            this.mHelpButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.mHelpButton.Location = new System.Drawing.Point(9, 507);
            this.mHelpButton.Name = "mHelpButton";
            this.mHelpButton.Size = new System.Drawing.Size(75, 23);
            this.mHelpButton.TabIndex = 6;
            this.mHelpButton.Text = "HELP";
            this.mHelpButton.UseVisualStyleBackColor = true;
            // 
            // mAppMgr
            // 
            this.mAppMgr.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.mAppMgr.Enabled = true;
            this.mAppMgr.Location = new System.Drawing.Point(129, 498);
            this.mAppMgr.Name = "mAppMgr";
            this.mAppMgr.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("mAppMgr.OcxState")));
            this.mAppMgr.Size = new System.Drawing.Size(32, 32);
            this.mAppMgr.TabIndex = 7;
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.mHideUnmodifiedFilesCheckBox);
            this.groupBox1.Controls.Add(this.mFileTree);
            this.groupBox1.Location = new System.Drawing.Point(9, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(673, 382);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "&FILES_TO_COPY";
            // 
            // mHideUnmodifiedFilesCheckBox
            // 
            this.mHideUnmodifiedFilesCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.mHideUnmodifiedFilesCheckBox.AutoSize = true;
            this.mHideUnmodifiedFilesCheckBox.Location = new System.Drawing.Point(13, 359);
            this.mHideUnmodifiedFilesCheckBox.Name = "mHideUnmodifiedFilesCheckBox";
            this.mHideUnmodifiedFilesCheckBox.Size = new System.Drawing.Size(161, 17);
            this.mHideUnmodifiedFilesCheckBox.TabIndex = 1;
            this.mHideUnmodifiedFilesCheckBox.Text = "&HIDE_UNMODIFIED_FILES";
            this.mHideUnmodifiedFilesCheckBox.UseVisualStyleBackColor = true;
            this.mHideUnmodifiedFilesCheckBox.Click += new System.EventHandler(this.mHideUnmodifiedFilesCheckBox_CheckedChanged);
            // 
            // mFileTree
            // 
            this.mFileTree.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mFileTree.BackColor = System.Drawing.SystemColors.Window;
            this.mFileTree.Location = new System.Drawing.Point(13, 19);
            this.mFileTree.Name = "mFileTree";
            this.mFileTree.ScrollPosition = new System.Drawing.Point(0, 0);
            this.mFileTree.Size = new System.Drawing.Size(646, 334);
            this.mFileTree.TabIndex = 0;
            // 
            // mRedirectPathsCheckBox
            // 
            this.mRedirectPathsCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mRedirectPathsCheckBox.Checked = true;
            this.mRedirectPathsCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.mRedirectPathsCheckBox.Location = new System.Drawing.Point(9, 457);
            this.mRedirectPathsCheckBox.Name = "mRedirectPathsCheckBox";
            this.mRedirectPathsCheckBox.Size = new System.Drawing.Size(673, 43);
            this.mRedirectPathsCheckBox.TabIndex = 4;
            this.mRedirectPathsCheckBox.Text = "&REDIRECT_PATHS";
            this.mRedirectPathsCheckBox.UseVisualStyleBackColor = true;
            // 
            // mMigrateButton
            // 
            this.mMigrateButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mMigrateButton.Location = new System.Drawing.Point(579, 507);
            this.mMigrateButton.Name = "mMigrateButton";
            this.mMigrateButton.Size = new System.Drawing.Size(103, 23);
            this.mMigrateButton.TabIndex = 5;
            this.mMigrateButton.Text = "&MIGRATE_FILES";
            this.mMigrateButton.UseVisualStyleBackColor = true;
            this.mMigrateButton.Click += new System.EventHandler(this.mMigrateButton_Click);
            // 
            // mBackupBrowseButton
            // 
            this.mBackupBrowseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mBackupBrowseButton.Location = new System.Drawing.Point(655, 429);
            this.mBackupBrowseButton.Name = "mBackupBrowseButton";
            this.mBackupBrowseButton.Size = new System.Drawing.Size(27, 23);
            this.mBackupBrowseButton.TabIndex = 3;
            this.mBackupBrowseButton.UseVisualStyleBackColor = true;
            this.mBackupBrowseButton.Click += new System.EventHandler(this.mBackupBrowseButton_Click);
            // 
            // mBackupPathTextBox
            // 
            this.mBackupPathTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mBackupPathTextBox.Location = new System.Drawing.Point(9, 431);
            this.mBackupPathTextBox.Name = "mBackupPathTextBox";
            this.mBackupPathTextBox.Size = new System.Drawing.Size(642, 20);
            this.mBackupPathTextBox.TabIndex = 2;
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(9, 415);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(110, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "BACKUP_&LOCATION";
            // 
            // mInstructionsRichTextBox
            // 
            this.mInstructionsRichTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mInstructionsRichTextBox.BackColor = System.Drawing.SystemColors.Info;
            this.mInstructionsRichTextBox.ForeColor = System.Drawing.SystemColors.InfoText;
            this.mInstructionsRichTextBox.Location = new System.Drawing.Point(12, 25);
            this.mInstructionsRichTextBox.Name = "mInstructionsRichTextBox";
            this.mInstructionsRichTextBox.ReadOnly = true;
            this.mInstructionsRichTextBox.Size = new System.Drawing.Size(343, 504);
            this.mInstructionsRichTextBox.TabIndex = 1;
            this.mInstructionsRichTextBox.TabStop = false;
            this.mInstructionsRichTextBox.Text = "INSTRUCTIONS_TEXT";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 12);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(133, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "CONFLICTS_BOX_LABEL";
            // 
            // MigrationToolForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1072, 544);
            this.Controls.Add(this.mSplitContainer);
            this.Name = "MigrationToolForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "MIGRATION_TOOL_TITLE";
            this.mSplitContainer.Panel1.ResumeLayout(false);
            this.mSplitContainer.Panel1.PerformLayout();
            this.mSplitContainer.Panel2.ResumeLayout(false);
            this.mSplitContainer.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mSplitContainer)).EndInit();
            this.mSplitContainer.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mAppMgr)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.SplitContainer mSplitContainer;
        private System.Windows.Forms.CheckBox mRedirectPathsCheckBox;
        private System.Windows.Forms.Button mMigrateButton;
        private System.Windows.Forms.Button mBackupBrowseButton;
        private System.Windows.Forms.TextBox mBackupPathTextBox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox mHideUnmodifiedFilesCheckBox;
        private DragonNet.WndPropertyPanel mFileTree;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.RichTextBox mInstructionsRichTextBox;
    }
}
