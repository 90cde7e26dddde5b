using System;

namespace DuplicateFinder
{
    /// <summary>
    /// Handles the ProgressEvent raised while a scan runs.
    /// </summary>
    public delegate void DuplicateScanHandler(object sender, DuplicateScanProgressArgs e);

    /// <summary>
    /// Handles the StopEvent raised once when a stop is requested.
    /// </summary>
    public delegate void StopEventHandler(object sender, DuplicateScanProgressArgs e);
}
