/*
 * Shared base for tables keyed by a single Guid column. The producer reads ids in ascending order
 * starting at a start id, and the consumer writes a shard key for each id. The consumer turns
 * every id of a job into one UPDATE statement and sends the whole job as a single command. Derived
 * classes supply the table, the column names and the filter through the protected constructors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Abstract;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Common
{
    internal class GuidIdBasedJobConsumer : IConsumer<BaseJob<Guid>>
    {
        private readonly ISqlExecutor _executor;
        private readonly string _idFieldName;

        private readonly string _shardKeyFieldName;
        private readonly string _tableName;

        protected GuidIdBasedJobConsumer(JobOptions jobOptions, ISqlExecutor executor, string tableName, string idFieldName, string shardKeyFieldName)
        {
            _tableName = tableName;
            _shardKeyFieldName = shardKeyFieldName;
            _idFieldName = idFieldName;
            _executor = executor;
        }

        private static readonly Func<Guid, byte[]> Generate = GeneratorFactory.Generator();

        /// <summary>
        /// A null or empty job returns false without touching its status. Otherwise the job ends
        /// Completed or Failed according to the result of the single executed command.
        /// </summary>
        public async Task<bool> ConsumeAsync(BaseJob<Guid> job, CancellationToken token)
        {
            if(job == null || job.Items.Count == 0)
            {
                return false;
            }

            var builder = new StringBuilder();
            foreach (var item in job.Items)
            {
                // The shard key is the first byte of the generator's output for the id, written as
                // a decimal number into the statement.
                var shardKey = Generate(item)[0];
                var updateCommand = $"UPDATE {_tableName} SET [{_shardKeyFieldName}] = {shardKey} WHERE [{_idFieldName}] = '{item:D}';";
                builder.AppendLine(updateCommand);
            }
            var result = await _executor.ExecuteNonQueryAsync(builder.ToString(), token).ConfigureAwait(false);
            job.Status = result.IsSuccess ? JobStatus.Completed : JobStatus.Failed;
            return result.IsSuccess;
        }
    }

    internal class GuidIdBasedJobProducer<TJob> : BaseProducer<TJob, Guid, Guid> where TJob : BaseJob<Guid>, new()
    {
        private readonly string _idFieldName;
        private readonly string _query;
       
        protected GuidIdBasedJobProducer(JobOptions jobOptions, ISqlExecutor executor, string tableName, string idFieldName, string whereClause, string fieldsToRetrieve) :
            base(jobOptions, jobOptions.StartId, executor)
        {
            _idFieldName = idFieldName;

            // The doubled braces survive interpolation as {0:D}, a placeholder that
            // CreateQueryCommand later fills with the start id in hyphenated form, such as
            // '00000000-0000-0000-0000-000000000001'.
            _query =
                $"SELECT TOP {ReadBatchSize} [{_idFieldName}], [{string.Join(", ", fieldsToRetrieve)}] FROM {tableName} WHERE [{_idFieldName}] >= '{{0:D}}' AND {whereClause} ORDER BY [{_idFieldName}]";
        }

        public override IEnumerable<Guid> ReadJobItems(DbDataReader reader)
        {
            while (reader.Read())
            {
                yield return (Guid) reader[_idFieldName];
            }
        }

        public override string CreateQueryCommand(Guid startFrom)
        {
            return string.Format(_query, startFrom);
        }

        public override Guid GetKey(Guid item)
        {
            return item;
        }
    }
}
