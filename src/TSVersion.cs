using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Microsoft.Win32;

namespace MigrationTool
{
    /// <summary>
    /// Represents a supported TestStand Version.
    /// </summary>
    public class TSVersion : IComparable<TSVersion>
    {
        /// <summary>
        /// The latest version of testStand
        /// </summary>
        public static readonly TSVersion Current = new TSVersion("21.0", "2021", null, Environment.Is64BitProcess);

        /// <summary>
        /// The lowest supported version of TestStand
        /// </summary>
        public static readonly TSVersion OldestSupported = new TSVersion("4.5", "2010", null, false);

        /// <summary>
        /// Either " (64-bit)" or " (32-bit)". It is appended to the display version and, from 14.0
        /// on, to the uniquifier.
        /// </summary>
        private readonly string TE_PLATFORM_DIRECTORY_SUFFIX;

        private readonly string mVersion;
        /// <summary>
        /// mDisplayVersion and mVersionKey are not readonly because the static constructor fills
        /// them in for Current from the registry.
        /// </summary>
        private string mDisplayVersion;
        private readonly string mVersionForUniquification;
        private string mVersionKey;
        private readonly bool mIs64Bit;

        private static List<TSVersion> sSupportedSourceVersions;
        public static List<TSVersion> SupportedSourceVersions
        {
            get
            {
                return sSupportedSourceVersions;
            }
        }

        /// <summary>
        /// Registry subkey where TestStand version path can be found.
        /// </summary>
        private const string sTSSubkeyString = @"Software\National Instruments\TestStand\";

        /// <summary>
        /// Initial Setup for this version. Internally figures out whether
        /// this tool supports it and adds to SupportedVersions appropriately.
        /// </summary>
        static TSVersion()
        {
            // Runs on first use of TSVersion, which includes reading Program.TargetVersion. Static
            // field initializers run before this body, so Current and OldestSupported already
            // exist for the comparisons below.
            sSupportedSourceVersions = new List<TSVersion>();

            List<RegistryView> registryViews = new List<RegistryView>();
            registryViews.Add(RegistryView.Registry32);  // From TS 202 forward, we should be able to read from both the 32 bit and 64 bit views of the registry

            if (Environment.Is64BitOperatingSystem)
            {   // 64 bit operating systems have a different view of the registry, so we need to expand our search in the 64 bit case
                // (with 202 we want to look in both - at this version we wont necessarily know what kind of version we want for source since
                // it may have been installed by 201 and will be in the 'other' part of the registry in the 64 bit case)
                registryViews.Add(RegistryView.Registry64);
            }

            foreach (RegistryView registryView in registryViews)
            {
                using (var tsRegKeyBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
                using (var tsRegKey = tsRegKeyBase.OpenSubKey(sTSSubkeyString))
                {
                    // initially, we don't know what versions of TestStand are installed, so loop through every subkey we find
                    // under the TestStand registry key and try to discern a valid TestStand version path by opening
                    // the Version, VersionString, and Path subkeys
                    if (tsRegKey != null)
                    {
                        // Bitness is taken from the registry view the key was found in. Scanning
                        // both views can therefore add the same version twice, once for each
                        // bitness.
                        bool bIs64Bit = (registryView == RegistryView.Registry64);
                        foreach (var tsVersionKeyString in tsRegKey.GetSubKeyNames())
                        {
                            if (tsVersionKeyString.Equals("shared", StringComparison.OrdinalIgnoreCase))
                            {
                                continue; // shared.exe adds 'Shared' key, which is neither 64 or 32-bit.
                            }
                            var tsVersionKeyMatch = tsVersionKeyString;
                            // Fallback version taken from the subkey name. If the name has no
                            // leading number, this becomes an empty string.
                            FixDevVersionString(ref tsVersionKeyMatch);
                            using (var tsVersionKey = tsRegKey.OpenSubKey(tsVersionKeyString))  // subkey name will look something like 4.2.0-49153
                            {
                                // "Path" value is the path where TS is installed for this version. It
                                // is needed by the migration tool, so it won't work without it, and so is a version,
                                // from the "Version" value or the subkey name.
                                // others are nonessential. If parsing them fails, we just don't have a nice name.
                                if (tsVersionKey.GetValue("Path") != null)
                                {
                                    // The "Version" value wins, and the cleaned subkey name is
                                    // only the default.
                                    var version = (string)tsVersionKey.GetValue("Version", tsVersionKeyMatch);  // looks something like, "4.2.0"
                                    if (version.Length == 0)
                                    {
                                        continue; // neither the "Version" value nor the subkey name gives a version to compare.
                                    }
                                    var displayVersion = (string)tsVersionKey.GetValue("VersionString", version);    // looks something like, "4.2 SP1 (49153)"

                                    var newVersion = new TSVersion(version, displayVersion, tsVersionKeyString, bIs64Bit);

                                    // A key at the target version only updates Current, and only
                                    // when its view matches the process bitness. It is never
                                    // offered as a source.
                                    if (newVersion.CompareTo(Current) == 0)  // key matching desired TS version
                                    {
                                        if (Environment.Is64BitProcess == bIs64Bit)
                                        {
                                            // Only the key and display name change here; the
                                            // uniquifier keeps the value computed at construction.
                                            Current.mVersionKey = tsVersionKeyString;
                                            Current.mDisplayVersion = displayVersion;
                                        }
                                    }
                                    else if (newVersion.CompareTo(Current) < 0     // this should never happen, but just to make sure something can't come before us...
                                             && newVersion.CompareTo(OldestSupported) >= 0)
                                    {
                                        // Only versions from OldestSupported up to, but not
                                        // including, Current are added.
                                        sSupportedSourceVersions.Add(newVersion);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// @See mVersion.
        /// </summary>
        public string Version
        {
            get
            {
                return this.mVersion;
            }
        }

        /// <summary>
        /// Returns the full version of Testtstand minus the patch version. This is used for files that are included in  patches so they do not 
        /// match with the target version folder for minor and patch releases. 
        /// </summary>
        public string VersionWithoutPatch
        {
            get
            {
                string output = this.mVersion;
                // Example: "16.0.1" becomes "16.0". Versions below 16.0, such as "4.5.0", are
                // returned unchanged.
                if (this.CompareTo("16.0") >= 0)
                {
                    string[] parts = this.mVersion.Split(new Char[] { '.' });
                    if (parts.Length > 2)
                    {
                        output = parts[0] + "." + parts[1];
                    }
                }
                return output;
            }
        }

        /// <summary>
        /// @See mDisplayVersion.
        /// </summary>
        public string DisplayVersion
        {
            get
            {
                return this.mDisplayVersion;
            }
        }

        /// <summary>
        /// @See mDisplayVersion.
        /// </summary>
        public string DisplayVersionWithBitness
        {
            get
            {
                // Example: "2021" on a 64-bit install gives "2021 (64-bit)".
                return this.DisplayVersion + TE_PLATFORM_DIRECTORY_SUFFIX;
            }
        }

        /// <summary>
        /// @See mVersionForUniquification.
        /// </summary>
        public string VersionForUniquification
        {
            get
            {
                return this.mVersionForUniquification;
            }
        }

        /// <summary>
        /// @See mIs64Bit.
        /// </summary>
        public bool Is64Bit
        {
            get
            {
                return this.mIs64Bit;
            }
        }


        public string InstallationVersion
        {
            get
            {
                return this.mVersionKey;
            }
        }

        /// <summary>
        /// Returns the registry key that is this versions installation point.
        /// </summary>
        public string RegistryVersionKey
        {
            get
            {
                // When no key was found, mVersionKey is null and this yields only the TestStand
                // base subkey.
                return sTSSubkeyString + this.mVersionKey;
            }
        }


        /// <summary>
        /// Initializes a new instance of this versions class.
        /// </summary>
        /// <param name="version">@See mVersion</param>
        /// <param name="displayVersion">@See mDisplayVersion</param>
        public TSVersion(string version, string displayVersion, string versionKey, bool is64Bit)
        {
            this.mVersion = version;
            this.mDisplayVersion = displayVersion;
            this.mVersionKey = versionKey;
            this.mIs64Bit = is64Bit;

            this.TE_PLATFORM_DIRECTORY_SUFFIX = mIs64Bit ? " (64-bit)" : " (32-bit)";

            // In TS 4.5, two versions of TestStand were available, one
            // labeled with a year and one labeled with a version number.
            // Under the programs directory they have hex-unique names like
            // 'National Instruments\\TestStand 4.5' (4.5 version) and
            // 'National Instruments\\TestStand 2010' (2010 version).
            // The registry wasn't consistent in any way, however.
            // So we have to use the regular version numbers (are different
            // from the year) for compare operations, and for uniqueness.
            // The display version is used only for displaying to the user
            // which version they are currently selecting.
            if (this.CompareTo("4.5") >= 0)
            {
                // To increase consistency we +changed the uniquifier to default
                // to the version string for 4.5. That way, the resulting
                // directory is 'National Instruments\\TestStand 4.5 (version)',
                // which is more consistent with other installs.
                if (this.CompareTo("5.0") >= 0)
                {
                    // The uniquifier is the first word of the display version. From 14.0 the
                    // bitness suffix is added, so a display version of "2021" gives "2021
                    // (64-bit)".
                    var splits = this.mDisplayVersion.Split(new Char[] { ' ' });
                    this.mVersionForUniquification = splits[0];

                    if (this.CompareTo("14.0") >= 0)
                    {
                        this.mVersionForUniquification += TE_PLATFORM_DIRECTORY_SUFFIX;
                    }   
                }
                else
                {
                    // For 4.x, the whole display version is used.
                    this.mVersionForUniquification = this.mDisplayVersion;
                }
            }
            else
            {
                // Below 4.5, the numeric version is used.
                this.mVersionForUniquification = this.mVersion;
            }
        }


        /// <summary>
        /// Returns the display version of this version.
        /// </summary>
        public override string ToString()
        {
            return this.DisplayVersionWithBitness;
        }

        /// <summary>
        /// Returns a less than zero, zero, or greater less than zero value depending
        /// on whether this version is less than, the same, or greater than the
        /// other version.
        /// </summary>
        /// <param name="other">The other version to compare to.</param>
        public int CompareTo(TSVersion other)
        {
            return this.CompareTo(other.Version);
        }

        private Version FixBuild(Version version)
        {
            // A missing build (-1) becomes 0, and from major 5 on the build is always dropped,
            // along with any revision. So "4.5" equals "4.5.0" and "16.0.2" equals "16.0", but
            // "4.2.1" still differs from "4.2.0".
            return (version.Major >= 5 || version.Build == -1) ? new Version(version.Major, version.Minor, 0) : version;
        }

        ///<summary>
        /// Wraps Version's ComparsTo(). Previous versions of TestStand would
        /// return a build of '-1', but we don't always compare from a valid
        /// version, so this wrapper is required.
        /// </summary>
        /// <param name="otherVersion">The other version string.</param>
        public int CompareTo(string otherVersion)
        {
            // Both strings must parse as System.Version, or the constructor throws.
            Version a = new Version(this.Version);
            Version b = new Version(otherVersion);

            a = FixBuild(a);
            b = FixBuild(b);

            return a.CompareTo(b);
        }

        /// <summary>
        /// Wrapper around Version's Equals.
        /// </summary>
        /// <param name="other">The version to compare to.</param>
        public bool Equals(TSVersion other)
        {
            return this.CompareTo(other) == 0;
        }

        public bool Equals(int major, int minor, int build)
        {
            string other = major.ToString() + "." + minor.ToString() + "." + build.ToString();
            return this.CompareTo(other) == 0;
        }

        /// <summary>
        /// Strips any dev/alpha/beta version off a version string.
        /// 
        /// E.g., "2.5-d31353" becomes "2.5"
        /// 
        /// </summary>
        /// <param name="str">The string to 'fix'</param>
        /// <returns>True if the string was changed, false otherwise.</returns>
        public static bool FixDevVersionString(ref string str)
        {
            // Keeps only the leading major.minor[.build]. Example: "4.2.0-49153" becomes "4.2.0".
            // A string without a leading number becomes empty and the method returns true.
            string regexstr = @"^\d+\.\d+(\.\d+)?";
            var match = Regex.Match(str, regexstr);
            var ret = (str != match.Value);
            str = match.Value;
            return ret;
        }
    }
}
