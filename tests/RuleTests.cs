/*
 * Checks three rules directly, without the windows: how TSVersion compares and names versions, how
 * ProgressTracker adds a weighted subprocess into its total, and which conflicts files apply to a
 * given source version. Each test starts from the layout TestMachine.Reset writes. The conflict
 * test changes Program.SourceVersion, static state the other tests share, so it puts the old value
 * back in a finally block.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static MigrationTool.Tests.TestMachine;

namespace MigrationTool.Tests
{
    /// <summary>
    /// The rules the tool's work rests on.
    /// </summary>
    public class RuleTests
    {
        public RuleTests()
        {
            // Rebuilds the files and the checksum and conflicts files, so each test sees the same
            // layout whatever an earlier test changed.
            Reset();
        }

        [Fact]
        public void VersionsCompareWithoutBuildFrom5OnAndUniquifyByEra()
        {
            // The build counts before version 5 but not from 5 on: 4.2.0 orders below 4.2.1, while
            // 19.0.1 equals 19.0.0. A missing build reads as 0, so 4.5 equals 4.5.0.
            Assert.True(new TSVersion("4.2.0", "4.2", null, false).CompareTo("4.2.1") < 0);
            Assert.Equal(0, new TSVersion("19.0.1", "2019", null, true).CompareTo("19.0.0"));
            Assert.Equal(0, new TSVersion("4.5", "2010", null, false).CompareTo("4.5.0"));
            Assert.True(new TSVersion("19.0", "2019", null, true).Equals(19, 0, 3));
            // Before 4.5 the full number names a version; from 4.5 on the display version does,
            // without its service pack, plus the bitness for 64-bit. So 5.0.0 "2012 SP1" gives
            // "2012".
            Assert.Equal("4.2.1", new TSVersion("4.2.1", "4.2 SP1", null, false).VersionForUniquification);
            Assert.Equal("2010", new TSVersion("4.5.0", "2010", null, false).VersionForUniquification);
            Assert.Equal("2012", new TSVersion("5.0.0", "2012 SP1", null, false).VersionForUniquification);
            Assert.Equal("2019 (64-bit)", new TSVersion("19.0.0", "2019 SP1", null, true).VersionForUniquification);
            Assert.Equal("19.0", new TSVersion("19.0.1", "2019", null, true).VersionWithoutPatch);
            Assert.Equal("4.5.0", new TSVersion("4.5.0", "2010", null, false).VersionWithoutPatch);
            // The test expects the dash suffix of a development version string to be cut off, and
            // the method to return true because it changed the string.
            string key = "2.5-d31353";
            Assert.True(TSVersion.FixDevVersionString(ref key));
            Assert.Equal("2.5", key);
        }

        [Fact]
        public void ProgressTrackerWeighsSubprocessesAndCapsAt100()
        {
            ProgressTracker tracker = new ProgressTracker();
            List<double> totals = new List<double>();
            tracker.ProgressReported += (sender, e) => totals.Add(e.TotalProgress);
            // Traced: 20 directly. The subprocess owns the next 80, so its 50% adds 40 (total 60)
            // and its 100% adds 80 (total 100). The last 10 would make 110, but the total stays at
            // 100.
            tracker.ReportAdditionalProgress(20);
            ProgressTracker subprocess = tracker.CreateSubprocessTracker(80);
            subprocess.ReportProgress(50);
            subprocess.ReportProgress(100);
            tracker.ReportAdditionalProgress(10);
            Assert.Equal(new[] { 20.0, 60.0, 100.0, 100.0 }, totals);
        }

        [Fact]
        public void ConflictsComeFromVersionsNewerThanTheSource()
        {
            TSVersion source = Program.SourceVersion;
            try
            {
                // With 2019 as the source, only the 2021 conflicts file applies. With 2010, both
                // apply, newest first.
                Program.SourceVersion = TSVersion.SupportedSourceVersions.First(v => v.DisplayVersion == "2019");
                Assert.Equal(new[] { "C2021" }, Conflict.GetAllConflicts().Select(c => c.Description).Distinct());
                Program.SourceVersion = TSVersion.SupportedSourceVersions.First(v => v.DisplayVersion == "2010");
                Assert.Equal(new[] { "C2021", "C2019" }, Conflict.GetAllConflicts().Select(c => c.Description).Distinct());
                Assert.Equal(new[] { "TestStandPublic\\Components\\b.seq", "TestStandPublic\\Components\\c.seq" }, Conflict.GetAllConflicts().First().Files);
            }
            finally
            {
                // Falls back to the first supported version when no source was set before, so
                // later tests never see null.
                Program.SourceVersion = source ?? TSVersion.SupportedSourceVersions[0];
            }
        }
    }
}
