/*
 * Assigns shard keys to identifier index rows, deriving each key from the raw identifier bytes.
 * One UPDATE per item is built, and the whole job is sent as a single command. A null or empty job
 * returns false without a status change; otherwise the job ends Completed or Failed according to
 * the command's result.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Abstract;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.ContactIdentifiersIndex
{
     internal class ContactIdentifiersIndexConsumer : IConsumer<ContactIdentifiersIndexJob>
    {
        private static readonly Func<byte[], byte[]> GeneratorFromArray = GeneratorFactory.GeneratorFromArray();
        private readonly ISqlExecutor _executor;
        public ContactIdentifiersIndexConsumer(JobOptions jobOptions, ISqlExecutor executor)
        {
            _executor = executor;
        }
        public async Task<bool> ConsumeAsync(ContactIdentifiersIndexJob job, CancellationToken token)
        {
            if(job == null || job.Items.Count == 0)
            {
                return false;
            }

            var builder = new StringBuilder();
            foreach (var item in job.Items)
            {
                // The key is the first byte of the generator's output for the identifier bytes.
                var shardKey = GeneratorFromArray(item.Identifier)[0];
                // Rows are matched on both hash and identifier; bytes {0x0A, 0xFF} become "0A-FF",
                // then the binary literal 0x0AFF.
                var updateCommand = $"UPDATE [xdb_collection].[ContactIdentifiersIndex] SET [ShardKey] = {shardKey} WHERE [IdentifierHash] = {item.Hash} AND [Identifier] = 0x{BitConverter.ToString(item.Identifier).Replace("-", "")};";
                builder.AppendLine(updateCommand);
            }
            var result = await _executor.ExecuteNonQueryAsync(builder.ToString(), token).ConfigureAwait(false);
            job.Status = result.IsSuccess ? JobStatus.Completed : JobStatus.Failed;
            return result.IsSuccess;
        }
    }
}
