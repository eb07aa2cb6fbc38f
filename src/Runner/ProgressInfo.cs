/*
 * Snapshot of a runner's state, elapsed time, created, completed and failed job counts, and the
 * exceptions it collected.
 */
using System;
using System.Collections.Generic;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner
{
    internal class ProgressInfo
    {
        public RunnerState State { get; set; }
        public int JobsCreated { get; set; }
        public int JobsCompleted { get; set; }
        public int JobsFailed { get; set; }
        public List<Exception> Exceptions { get; set; }
        public TimeSpan Elapsed { get; set; }
    }
}
