using System;

namespace MigrationTool
{
    /// <summary>
    /// Event argument implementation for the progress reporting delegate.
    /// </summary>
    public class ProgressReportedEventArgs : EventArgs
    {
        /// <summary>
        /// Returns how much the progress got increased by this event.
        /// 
        /// The value is in a range from 0% to 100%.
        /// </summary>
        public double AdditionalProgress { get; private set; } 

        /// <summary>
        /// Returns the total progress this event reports.
        ///
        /// The value is in a range from 0% to 100%.
        /// </summary>
        public double TotalProgress { get; private set; }

        /// <summary>
        /// AdditionalProgress is the change actually applied after clamping, so it can be smaller
        /// than the amount reported. Example: at 95, adding 10 yields an additional 5 and a total
        /// of 100.
        /// </summary>
        public ProgressReportedEventArgs(double additionalProgress, double totalProgress)
        {
            this.AdditionalProgress = additionalProgress;
            this.TotalProgress = totalProgress;
        }
    }
}
