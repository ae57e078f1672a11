using System;

namespace MigrationTool
{
    /// <summary>
    /// Progress reporter of a Migration Tool checksum process.
    ///
    /// Supports two different methods of reporting progress, through absolute and relative calls.
    ///
    /// The reporter also supports creating subprocesses that have their own reporter
    /// and directly report to the parent reporter.
    /// </summary>
    public class ProgressTracker
    {
        /// <summary>
        /// Occres when progress is reportet through this reporter.
        /// </summary>
        public event ProgressReportedHandler ProgressReported;

        /// <summary>
        /// Starts at 0 and is clamped at 100 only from above.
        /// </summary>
        double totalProgress;

        /// <summary>
        /// Reports a new (absolute) total progress to the reporter.
        /// </summary>
        public void ReportProgress(double newTotalProgress)
        {
            // An absolute report is turned into a delta. Example: at 30, ReportProgress(50) adds
            // 20.
            this.ReportAdditionalProgress(newTotalProgress - this.totalProgress);
        }

        /// <summary>
        /// Reports a additional progress to the reporter.
        /// 
        /// If the progress total progress would go over 100% it will constrain it at 100%.
        /// </summary>
        public void ReportAdditionalProgress(double additionalProgress)
        {
            double previousTotalProgress = this.totalProgress;
            this.totalProgress += additionalProgress;

            if (this.totalProgress > 100.0)
            {
                this.totalProgress = 100.0;
            }

            if (ProgressReported != null)
            {
                // Passes the clamped delta, so a parent tracker adds only what was really applied
                // here.
                ProgressReported(this, new ProgressReportedEventArgs(this.totalProgress - previousTotalProgress, this.totalProgress));
            }
        }

        /// <summary>
        /// Allows for subprocesses to get their own progress reporter. Progress reported to them will get weighted and
        /// then reported to this, causing chained progress to emerge in chained subprocesses.
        /// </summary>
        /// <param name="percentageOfTotalProgress"></param>
        /// <returns></returns>
        public ProgressTracker CreateSubprocessTracker(int percentageOfTotalProgress)
        {
            var progressTracker = new ProgressTracker();
            // A child's delta is scaled by its share. Example: a child given 40 that reports +50
            // adds 20 here. The shares of sibling children must sum to 100 for this tracker to
            // reach 100.
            progressTracker.ProgressReported += delegate(object _, ProgressReportedEventArgs e) 
            {
                ReportAdditionalProgress(e.AdditionalProgress * percentageOfTotalProgress / 100.0);
            };
            return progressTracker;
        }
    }

    /// <summary>
    /// Handler delegate for the reporter
    /// </summary>
    public delegate void ProgressReportedHandler(object sender, ProgressReportedEventArgs e);
}
