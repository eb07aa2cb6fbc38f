/*
 * Reads a fixed number of identifier index rows whose ShardKey is still NULL and splits them into
 * jobs of the configured batch size. There is no start key or ordering, so each call simply takes
 * rows that are still unassigned. A row leaves the result set only once a consumer has set its
 * ShardKey.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Abstract;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.ContactIdentifiersIndex
{
    internal class ContactIdentifiersIndexProducer : IProducer<ContactIdentifiersIndexJob>
    {
        private const string CommandTextPattern = @"SELECT TOP ({0}) [Identifier], [IdentifierHash], [Source], [ContactId]
              FROM [xdb_collection].[ContactIdentifiersIndex]
               WHERE [ShardKey] IS NULL";
        private readonly ISqlExecutor _executor;
    
        private readonly int _batchSize;
        private readonly string _commandText;

        /// <summary>
        /// readBatchSize caps the rows per read (default 2000); options.BatchSize sets the items
        /// per job.
        /// </summary>
        public ContactIdentifiersIndexProducer(JobOptions options, ISqlExecutor executor, int readBatchSize = 2000)
        {
            _executor = executor;
            
            _batchSize = options.BatchSize;
            _commandText = string.Format(CommandTextPattern, readBatchSize);
        }

        public async Task<ICollection<ContactIdentifiersIndexJob>> ProduceAsync(CancellationToken token)
        {
            using (var reader = await _executor.ExecuteReaderAsync(_commandText, token).ConfigureAwait(false))
            {
                // Returns null, not an empty list, when no unassigned rows remain.
                if (!reader.HasRows)
                {
                    return null;
                }

                List<ContactIdentifiersIndexJob> jobs = new List<ContactIdentifiersIndexJob>();
                var currentJob = new ContactIdentifiersIndexJob(_batchSize);

                while (reader.Read())
                {
                    var identifier = (byte[]) reader["Identifier"];
                    var identifierHash = (int) reader["IdentifierHash"];
                  
                    currentJob.Items.Add(new ContactIdentifiersIndexItem(identifier, identifierHash));
                  
                    // A job is closed at exactly BatchSize items: 1100 rows at 500 give jobs of
                    // 500, 500 and 100. With BatchSize zero or less the equality never holds, so
                    // all rows land in one job.
                    if (currentJob.Items.Count == _batchSize)
                    {
                        jobs.Add(currentJob);
                        currentJob = new ContactIdentifiersIndexJob(_batchSize);
                    }
                }
                if (currentJob.Items.Count > 0)
                {
                    jobs.Add(currentJob);
                }
                return jobs;
            }
        }
       
    }
}
