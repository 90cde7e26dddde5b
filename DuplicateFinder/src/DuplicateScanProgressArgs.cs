/*
 * Carries a scan's progress counts, files scanned out of total files found, as the event data
 * passed with the scanner's progress and stop events, and formats them as invariant-culture text.
 */
using System;
using System.Globalization;

namespace DuplicateFinder
{
    public class DuplicateScanProgressArgs : EventArgs
    {
        public int TotalNumberOfFiles { get; set; }
        public int NumberOfFilesScanned { get; set; }

        public DuplicateScanProgressArgs(int numberOfFilesScanned, int totalNumberOfFiles)
        {
            this.NumberOfFilesScanned = numberOfFilesScanned;
            this.TotalNumberOfFiles = totalNumberOfFiles;
        }

        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "Total Files: {0}, Scanned Files {1}", TotalNumberOfFiles, NumberOfFilesScanned);
        }
    }
}
