/*
 * Assigns shard keys to contacts and to the rows tied to them. For each contact in a job, the key
 * is derived from the contact id, and each of the contact's interactions reuses that same key. The
 * pairs are written to the two interaction tables first and then to the three contact tables. Each
 * table goes through UpdateShardKeys, which sends the UPDATE statements in chunks of the
 * configured batch size. Any exception stops the remaining tables, is stored on the job and marks
 * it Failed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Abstract;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Contact
{
    internal class ContactInfoConsumer : IConsumer<ContactInfoJob>
    {
        private static readonly Func<Guid, byte[]> Generate = GeneratorFactory.Generator();
        private readonly ISqlExecutor _executor;
        private readonly JobOptions _jobOptions;

        public ContactInfoConsumer(JobOptions jobOptions, ISqlExecutor executor)
        {
            _executor = executor;
            _jobOptions = jobOptions;
        }

        /// <summary>
        /// A job with no contacts returns true and leaves its status unchanged, because the status
        /// is only set inside the contacts branch.
        /// </summary>
        public async Task<bool> ConsumeAsync(ContactInfoJob job, CancellationToken token)
        {
            IList<KeyValuePair<Guid, byte>> contacts = new List<KeyValuePair<Guid, byte>>(job.Items.Count);
            IList<KeyValuePair<Guid, byte>> interactions = new List<KeyValuePair<Guid, byte>>(job.Items.Count);
            foreach (var contactInfo in job.Items)
            {
                byte shardKey = Generate(contactInfo.ContactId)[0];
                contacts.Add(new KeyValuePair<Guid, byte>(contactInfo.ContactId, shardKey));
                foreach (Guid interactionId in contactInfo.ContactInteractionIds)
                {
                    interactions.Add(new KeyValuePair<Guid, byte>(interactionId, shardKey));
                }
            }

            // Starts as success; each table's result is then folded in with QueryResult's +
            // operator.
            var result = new QueryResult() { IsSuccess = true };
            if (contacts.Count > 0)
            {
                try
                {
                    // The interaction tables are skipped when no contact in the job has
                    // interactions.
                    if (interactions.Count > 0)
                    {
                        result = result + await UpdateShardKeys(interactions, " [xdb_collection].[Interactions]", "ShardKey", "InteractionId", token).ConfigureAwait(false) +
                                 await UpdateShardKeys(interactions, " [xdb_collection].[InteractionFacets]", "ShardKey", "InteractionId", token).ConfigureAwait(false);
                    }

                    result = result +
                    await UpdateShardKeys(contacts, " [xdb_collection].[Contacts]", "ShardKey", "ContactId", token).ConfigureAwait(false) +
                    await UpdateShardKeys(contacts, " [xdb_collection].[ContactFacets]", "ShardKey", "ContactId", token).ConfigureAwait(false) +
                    await UpdateShardKeys(contacts, " [xdb_collection].[ContactIdentifiers]", "ShardKey", "ContactId", token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    job.Error = ex;
                    result.IsSuccess = false;
                }
                finally
                {
                    job.Status = result.IsSuccess ? JobStatus.Completed : JobStatus.Failed;
                }

            }

            return result.IsSuccess;
        }

        /// <summary>
        /// Builds one UPDATE per pair and executes them in chunks of BatchSize statements; with
        /// BatchSize 500 and 1200 pairs it sends commands of 500, 500 and 200. A BatchSize of zero
        /// or less makes the count check pass after every item, so each statement is sent alone.
        /// </summary>
        public async Task<QueryResult> UpdateShardKeys(IEnumerable<KeyValuePair<Guid, byte>> data, string tableName, string shardKeyFieldName, string idFieldName, CancellationToken token)
        {
            StringBuilder builder = new StringBuilder();
            int currentItemCount = 0;
            QueryResult result = new QueryResult() { IsSuccess = true };
            foreach (var kvp in data)
            {
                currentItemCount++;
                // update [xdb_collection].[Interactions] set ShardKey = 3 where InteractionId = '1084BE2E-FCAF-0A92-66D8-0D803CBCE58F'
                string updateCommand = $"UPDATE {tableName} SET [{shardKeyFieldName}] = {kvp.Value} WHERE [{idFieldName}] = '{kvp.Key:D}';";
                builder.AppendLine(updateCommand);
                if (currentItemCount >= _jobOptions.BatchSize)
                {
                    result += await _executor.ExecuteNonQueryAsync(builder.ToString(), token).ConfigureAwait(false);
                    currentItemCount = 0;
                    builder.Clear();
                }
            }
            // Sends the leftover statements that did not fill a chunk. For empty input nothing is
            // sent, and the initial success result is returned.
            if (currentItemCount > 0)
            {
                result += await _executor.ExecuteNonQueryAsync(builder.ToString(), token).ConfigureAwait(false);
            }

            return result;
        }
    }
}
