/*
 * Loads migration conflict records, each a description plus a list of file paths, from per-version
 * XML documents in the checksum directory. GetAllConflicts collects them for the current TestStand
 * version and for each older supported version. GetConflicts reads one version's file and skips
 * any version not newer than Program.SourceVersion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.API.Support;
using NationalInstruments.TestStand.Utility;

namespace MigrationTool
{
    public class Conflict
    {
        public string Description { get; set; }
        public List<string> Files { get { return mFiles; } }

        /// <summary>
        /// Initialized here so that a conflict built with the parameterless constructor can take
        /// file paths through Files.Add while loading.
        /// </summary>
        private List<string> mFiles = new List<string>();

        public Conflict()
        {
        }

        public Conflict(string description, List<string> files)
        {
            Description = description;
            // Keeps the caller's list rather than a copy, so later additions through Files appear
            // in that list too.
            mFiles = files;
        }

        /// <summary>
        /// Returns a list of all conflicts that apply to the current TestStand version
        /// and to every supported earlier version newer than the source version.
        /// </summary>
        public static List<Conflict> GetAllConflicts()
        {
            List<Conflict> conflicts = GetConflicts(TSVersion.Current);
            foreach (TSVersion previousVersion in TSVersion.SupportedSourceVersions)
            {
                // Only versions strictly older than the current one are read here, since the
                // current version's conflicts were gathered before the loop; GetConflicts also
                // drops versions at or below the source version.
                if (previousVersion.CompareTo(TSVersion.Current) < 0)
                {
                    conflicts.AddRange(GetConflicts(previousVersion));
                }
            }
            return conflicts;
        }

        public static List<Conflict> GetConflicts(TSVersion version)
        {
            List<Conflict> conflicts = new List<Conflict>();

            // A version at or below the source version gives an empty list, and so does a missing
            // conflicts file.
            if (version.CompareTo(Program.SourceVersion) > 0)
            {
                // Check if there is a conflicts document
                string conflictsFilepath = Path.Combine(Program.CheckSumDir, "TestStand " + version.VersionWithoutPatch + " Conflicts.xml");
                if (File.Exists(conflictsFilepath))
                {
                    XmlDocument doc = new XmlDocument();
                    // With no resolver, loading does not fetch external DTDs or entities that the
                    // file references.
                    doc.XmlResolver = null;
                    doc.Load(conflictsFilepath);

                    foreach (XmlNode node in doc.SelectNodes("/conflicts/conflict"))
                    {
                        Conflict conflict = new Conflict();
                        conflict.Description = node["description"].InnerText;
                        foreach (XmlNode sn in node.SelectNodes("files/file"))
                        {
                            conflict.Files.Add(sn.InnerText);
                        }

                        conflicts.Add(conflict);
                    }
                }
            }

            return conflicts;
        }
    }
}
