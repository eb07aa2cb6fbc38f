/*
 * Payload of the runner's status event: state, exception and a progress snapshot; ProgressChanged
 * marks events raised by counter updates rather than by state changes.
 */
using System;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner
{
    internal class RunnerStatusChangedEventArgs
    {
        public bool ProgressChanged { get; set; }

        public RunnerState Status { get; set; }

        public Exception Exception { get; set; }

        public ProgressInfo Progress { get; set; }
    }
}
