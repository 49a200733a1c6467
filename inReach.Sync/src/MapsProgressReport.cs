/*
 * Combines a download progress report and a copy progress report into one view of the maps work.
 * Each stage counts as half of the total.
 */
namespace inReach.Sync
{
    public class MapsProgressReport
    {
        private ProgressReport _downloadProgressReport;
        private ProgressReport _copyProgressReport;

        public ProgressReport DownloadProgressReport
        {
            get
            {
                return _downloadProgressReport;
            }
        }

        public ProgressReport CopyProgressReport
        {
            get
            {
                return _copyProgressReport;
            }
        }

        public bool IsComplete
        {
            get
            {
                // The work counts as done only when both stages are complete, so a finished
                // download with a copy still running reports false.
                return DownloadProgressReport.IsComplete && CopyProgressReport.IsComplete;
            }
        }

        public double OverallPercentComplete
        {
            get
            {
                // This is a plain average, so each stage weighs the same whatever its size. For
                // example, a download at 80 and a copy at 40 give 60.
                return (DownloadProgressReport.PercentComplete + CopyProgressReport.PercentComplete) / 2.0;
            }
        }

        public MapsProgressReport(ProgressReport downloadProgressReport, ProgressReport copyProgressReport)
        {
            this._downloadProgressReport = downloadProgressReport;
            this._copyProgressReport = copyProgressReport;
        }
    }
}
