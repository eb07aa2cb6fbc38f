/*
 * Job status values and change-notification types. The consumers set Status to Completed or Failed
 * after their SQL runs, and the contact consumer also stores a caught exception in Error.
 */
using System;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Abstract
{
    internal enum JobStatus { Created, Queued, Completed, Failed }
    internal delegate void JobStatusChanged(object sender, JobStatusChangedEventArgs args);
    internal class JobStatusChangedEventArgs
    {
        public JobStatus OldStatus { get; set; }
        public JobStatus NewStatus { get; set; }
        public Exception Error { get; set; }
    }
    internal interface IJobStatus
    {
        JobStatus Status { get; set; }
        event JobStatusChanged OnStatusChanged;
        Exception Error { get; set; }
    }
}
