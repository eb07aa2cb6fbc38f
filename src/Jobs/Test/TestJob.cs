/*
 * A batch of contact ids with a status and an error, shaped like BaseJob without deriving from it.
 * Changing Status to a different value raises OnStatusChanged; setting the current value again
 * raises nothing.
 */
using System;
using System.Collections.Generic;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Abstract;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Test
{
    internal class TestJob : IJobStatus
    {
        private JobStatus _status;

        public TestJob() : this(0)
        {
        }

        public TestJob(int batchSize)
        {
            // The batch size only presizes the list; it does not cap how many ids can be added.
            this.ContactIds = new List<Guid>(batchSize);
        }

        public IList<Guid> ContactIds { get; }

        public JobStatus Status
        {
            get => _status;
            set
            {
                if (_status == value)
                {
                    return;
                }

                var args = new JobStatusChangedEventArgs {OldStatus = _status, NewStatus = value};

                _status = value;

                OnStatusChanged?.Invoke(this, args);
            }
        }

        public Exception Error { get; set; }

        public event JobStatusChanged OnStatusChanged;
    }
}
