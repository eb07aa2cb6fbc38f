/*
 * Turns one database read into a list of fixed-size jobs and remembers the key of the last item
 * read, so each ProduceAsync call continues where the previous one stopped. Subclasses supply
 * three things: the query text for a start key, the conversion from reader rows to items, and the
 * key of an item. The executor runs the query. Because _startFrom is shared state, concurrent
 * calls on one instance would race over it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Abstract;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils;
using System.Data.Common;
using System.Threading.Tasks;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs
{
    internal abstract class BaseProducer<TJob, TItem, TKey> : IProducer<TJob> where TJob : BaseJob<TItem>, new()
    {
        private readonly ISqlExecutor _executor;

        private TKey _startFrom;

        protected BaseProducer(JobOptions options, TKey startFrom, ISqlExecutor executor)
        {
            this.ReadBatchSize = options.ReadBatchSize;
            _startFrom = startFrom;
            this.BatchSize = options.BatchSize;
            _executor = executor;
        }

        public int BatchSize { get; }

        public int ReadBatchSize { get; }

        public async Task<ICollection<TJob>> ProduceAsync(CancellationToken token)
        {
            var query = this.CreateQueryCommand(_startFrom);

            using (var reader = await _executor.ExecuteReaderAsync(query, token).ConfigureAwait(false))
            {
                if (!reader.HasRows)
                {
                    // No rows means the source is exhausted. Returning null rather than an empty
                    // list is what makes the runner's producer loop complete the queue and stop.
                    return null;
                }

                IList<TJob> result = new List<TJob>();
                var job = new TJob();
                foreach (var item in this.ReadJobItems(reader))
                {
                    if (item == null)
                    {
                        // Null items are skipped and do not advance the start key.
                        continue;
                    }

                    job.Items.Add(item);
                    // The key advances on every kept item, so the next query starts after the last
                    // row read even when the final job is only partly filled.
                    _startFrom = this.GetKey(item);
                    // With BatchSize 3 and 7 items this yields jobs of 3, 3 and 1. A BatchSize of
                    // 0 or less never equals a count of at least 1, so every item lands in a
                    // single job.
                    if (job.Items.Count != this.BatchSize)
                    {
                        continue;
                    }

                    result.Add(job);

                    job = new TJob();
                }

                if (job.Items.Count > 0)
                {
                    result.Add(job);
                }

                return result;
            }
        }

        public abstract IEnumerable<TItem> ReadJobItems(DbDataReader reader);

        public abstract string CreateQueryCommand(TKey startFrom);

        public abstract TKey GetKey(TItem item);
    }
}
