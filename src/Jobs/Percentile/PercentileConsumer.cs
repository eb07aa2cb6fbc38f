/*
 * Writes a sample percentile for each id in a percentile job. It builds one UPDATE statement per
 * id against the job's own table and id column, joins them into a single text and runs that text
 * as one command. The job's status is then set from the command result, so a single failing
 * statement marks the whole batch as failed.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Abstract;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils;
using Sitecore.Xdb.Collection.Sampling;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Percentile
{
    internal class PercentileConsumer : IConsumer<PercentileJob>
    {
        /// <summary>
        /// Static, so one generator instance serves every consumer and every job.
        /// </summary>
        private static readonly IPercentileGenerator Generator = new Fnv1AHashPercentileGenerator();

        private readonly ISqlExecutor _executor;

        public PercentileConsumer(ISqlExecutor executor)
        {
            _executor = executor;
        }

        public async Task<bool> ConsumeAsync(PercentileJob job, CancellationToken token)
        {
            // Null or empty jobs return false and leave the status untouched; the runner then
            // marks such a job Completed, because it is not Failed.
            if (job == null || job.Items.Count == 0)
            {
                return false;
            }

            StringBuilder builder = new StringBuilder();

            foreach (var id in job.Items)
            {
                // The percentile is formatted with the invariant culture so the SQL text does not
                // depend on the machine's culture settings; the id uses the D format, 36
                // characters with hyphens.
                string queryText =
                    $"UPDATE {job.TableName} SET [Percentile] = {Generator.GetSamplePercentile(id).ToString(CultureInfo.InvariantCulture)} WHERE [{job.IdFieldName}] = '{id:D}';";

                builder.AppendLine(queryText);
            }

            var result = await _executor.ExecuteNonQueryAsync(builder.ToString(), token).ConfigureAwait(false);

            // A failed result sets Failed without setting Error, so the status event reaches the
            // runner with a null exception, and no exception is recorded for it.
            job.Status = result.IsSuccess ? JobStatus.Completed : JobStatus.Failed;

            return result.IsSuccess;
        }
    }
}
