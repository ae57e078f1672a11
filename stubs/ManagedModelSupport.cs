// Stand-in for TestStand's process-model support library (ManagedModelSupport): a plain stand-in that
// converts legacy model options files into configurations of ResultProcessing.cfg through the stand-in engine.
using System;
using System.IO;
using NationalInstruments.TestStand.Interop.API;

namespace ManagedModelSupport
{
    public enum ModelOptionsFileType
    {
        None,
        ReportOptions,
        DatabaseOptions
    }

    public enum OptionsType
    {
        ReportOptions,
        DatabaseOptions
    }

    public static class ModelOptionsUtil
    {
        public const string ReportOptionsFileName = "TestStandModelReportOptions.ini";
        public const string DatabaseOptionsFileName = "TestStandModelDatabaseOptions.ini";

        public static ModelOptionsFileType GetModelOptionsFileType(string fileName)
        {
            if (string.Equals(fileName, ReportOptionsFileName, StringComparison.OrdinalIgnoreCase))
            {
                return ModelOptionsFileType.ReportOptions;
            }
            if (string.Equals(fileName, DatabaseOptionsFileName, StringComparison.OrdinalIgnoreCase))
            {
                return ModelOptionsFileType.DatabaseOptions;
            }
            return ModelOptionsFileType.None;
        }

        /// <summary>
        /// The database options file in the Cfg folder of the engine's version.
        /// </summary>
        public static string GetLegacyDatabaseOptionsFilePath(Engine engine, Version version)
        {
            return Path.Combine(NativeMethodsWrap.GetConfigDirectory(engine), DatabaseOptionsFileName);
        }
    }

    public static class NativeMethodsWrap
    {
        internal static string GetConfigDirectory(Engine engine)
        {
            return Path.Combine(engine.GetTestStandPath(TestStandPaths.CommonAppData), "Cfg");
        }

        public static string GetResultProcessingConfigurationFilePath(Engine engine)
        {
            return Path.Combine(GetConfigDirectory(engine), "ModelPlugins", "ResultProcessing.cfg");
        }
    }

    public class WriteConfigurationResult
    {
        public string ConfigurationName { get; internal set; }
    }

    public static class ConfigurationHelper
    {
        public static Version GetTestStandCurrentVersion(Engine engine)
        {
            return new Version(engine.MajorVersion, engine.MinorVersion, engine.RevisionVersion);
        }

        /// <summary>
        /// Reads the options object (ReportOptions or DatabaseOptions) of a legacy model options file.
        /// </summary>
        public static PropertyObject ReadConfigurationLegacyFormat(Engine engine, string path, Version version)
        {
            string objectName = ModelOptionsUtil.GetModelOptionsFileType(Path.GetFileName(path)) == ModelOptionsFileType.DatabaseOptions ? "DatabaseOptions" : "ReportOptions";
            PropertyObject options = engine.NewPropertyObject(PropertyValueTypes.PropValType_Object, false, "", 0);
            options.ReadEx(path, objectName, 0, TypeConflictHandlerTypes.LoadAllTypes);
            return options;
        }

        /// <summary>
        /// Adds the options as the configuration name of the set configurationSetName to ResultProcessing.cfg,
        /// made when missing; a name already in the set gets a number.
        /// </summary>
        public static WriteConfigurationResult WriteConfiguration(Engine engine, PropertyObject options, string configurationSetName, string name, OptionsType optionsType)
        {
            string path = NativeMethodsWrap.GetResultProcessingConfigurationFilePath(engine);
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, PropertyObjectText.Marker + PropertyObjectFileTypes.PropertyObjectFileType_Generic + "\r\n");
            }
            bool updateWritten;
            PropertyObjectFile file = engine.ReadPropertyObjectFile(path, out updateWritten, TypeConflictHandlerTypes.LoadAllTypes, 0);
            string setLookup = "Configurations." + configurationSetName.Replace(".", "_");
            string configurationName = name;
            for (int number = 2; file.Data.Exists(setLookup + "." + configurationName, 0); ++number)
            {
                configurationName = name + " " + number;
            }
            string lookup = setLookup + "." + configurationName;
            file.Data.SetValString(lookup + ".OptionsType", 0, optionsType.ToString());
            file.Data.GetPropertyObject(lookup, 0).mChildren.Add(options);
            options.mName = "Options";
            file.IncChangeCount();
            file.SaveFileIfModified(false);
            return new WriteConfigurationResult { ConfigurationName = configurationName };
        }
    }
}
