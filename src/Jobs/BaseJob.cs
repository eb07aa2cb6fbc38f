/*
 * Holds one batch of work items together with a status and an error. Setting Status to a new value
 * raises OnStatusChanged with the old and new status; setting the value it already has raises
 * nothing.
 */
using System;
using System.Collections.Generic;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Abstract;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs
{
    internal class BaseJob<T> : IJobStatus
    {
        private JobStatus _status;

        public BaseJob() : this(0)
        {
        }

        public BaseJob(int batchSize)
        {
            this.Items = new List<T>(batchSize);
        }

        public IList<T> Items { get; set; }

        public Exception Error { get; set; }

        public JobStatus Status
        {
            get => _status;
            set
            {
                if (_status == value)
                {
                    return;
                }

                // Error is copied into the event args before the status changes, so code that
                // fails a job must set Error first for listeners to receive the exception.
                var args = new JobStatusChangedEventArgs {OldStatus = _status, NewStatus = value, Error = this.Error};

                _status = value;

                OnStatusChanged?.Invoke(this, args);
            }
        }

        public event JobStatusChanged OnStatusChanged;
    }
}
