/*
 * Pages through the contacts table in ContactId order, up to 2000 rows per call, and groups
 * contacts whose ShardKey is NULL into jobs of the configured batch size. The last ContactId read
 * is kept, so the next call resumes after it. A call that finds no rows returns null, which ends
 * the runner's producer loop.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Abstract;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Test
{
    internal class TestJobProducer : IProducer<TestJob>
    {
        private readonly int _batchSize;

        private readonly string _connectionString;

        private Guid _startFrom;

        public TestJobProducer(JobOptions jobOptions) : this(jobOptions.ConnectionString, jobOptions.BatchSize,
            Guid.Empty)
        {
        }

        public TestJobProducer(string connectionString, int batchSize, Guid startFrom)
        {
            _connectionString = connectionString;
            _batchSize = batchSize;
            _startFrom = startFrom;
        }

        public async Task<ICollection<TestJob>> ProduceAsync(CancellationToken token)
        {
            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync(token).ConfigureAwait(false);
                using (SqlCommand command = new SqlCommand())
                {
                    // Filtering on ContactId greater than the last id seen, and ordering by
                    // ContactId, makes consecutive calls walk the table without overlap.
                    command.CommandText =
                        $"SELECT TOP 2000 [ContactId], [ShardKey] FROM [xdb_collection].[Contacts] WHERE [ContactId] > '{_startFrom:D}' ORDER BY [ContactId]";
                    command.CommandType = CommandType.Text;
                    command.Connection = connection;
                    var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
                    if (!reader.HasRows)
                    {
                        return null;
                    }

                    var result = new List<TestJob>();
                    var job = new TestJob(_batchSize);
                    while (reader.Read())
                    {
                        var contactId = (Guid) reader["ContactId"];
                        // The start key advances for every row read, including rows that already
                        // have a ShardKey, so those rows are passed over and never re-read.
                        _startFrom = contactId;
                        // If every row in a page already has a ShardKey, the result is an empty
                        // list, not null, so the runner keeps asking for the next page.
                        if (reader["ShardKey"] is DBNull)
                        {
                            job.ContactIds.Add(contactId);
                            // With batch size 500 and 1200 NULL-key rows in a page, this yields
                            // jobs of 500, 500 and 200; a batch size of 0 never matches, so all
                            // rows land in one job.
                            if (job.ContactIds.Count == _batchSize)
                            {
                                result.Add(job);
                                job = new TestJob(_batchSize);
                            }
                        }
                    }

                    if (job.ContactIds.Count > 0)
                    {
                        result.Add(job);
                    }

                    return result;
                }
            }
        }
    }
}
