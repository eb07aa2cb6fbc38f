/*
 * Sets the ShardKey of each contact in a test job to the first byte of a partition key, computed
 * per contact id by a generator type loaded by name through reflection. All updates are appended
 * to one command text and run on a new connection. Success marks the job Completed; any exception
 * is stored on the job and marks it Failed.
 */
using System.Data.SqlClient;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Abstract;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner;
using System;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Test
{
    internal class TestJobConsumer : IConsumer<TestJob>
    {
        /// <summary>
        /// Built once when the class is first used. If the generator type cannot be loaded, the
        /// type initializer throws and the class cannot be used.
        /// </summary>
        private static readonly Func<Guid, byte[]> Generate = Generator();

        private readonly string _connectionString;

        public TestJobConsumer(JobOptions jobOptions) : this(jobOptions.ConnectionString)
        {
        }

        public TestJobConsumer(string connectionString)
        {
            _connectionString = connectionString;
        }

        public async Task<bool> ConsumeAsync(TestJob job, CancellationToken token)
        {
            // Null or empty jobs report false without touching the job's status.
            if (job == null || job.ContactIds.Count == 0)
            {
                return false;
            }

            try
            {
                using (SqlConnection connection = new SqlConnection(_connectionString))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand())
                    {
                        foreach (var id in job.ContactIds)
                        {
                            // Only byte 0 of the generated key is written as the shard key value.
                            var shardKey = Generate(id)[0];
                            command.CommandText += $"UPDATE [xdb_collection].[Contacts] SET [ShardKey] = {shardKey} WHERE [ContactId] = '{id:D}';";
                        }

                        command.CommandType = System.Data.CommandType.Text;
                        command.Connection = connection;
                        await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                        // Completed is set only after the whole multi-statement command has run
                        // without throwing.
                        job.Status = JobStatus.Completed;
                    }
                }
            }
            catch (Exception e)
            {
                // Error is set before Status, so it is already stored when the Failed event fires.
                job.Error = e;
                job.Status = JobStatus.Failed;
            }

            // True only when Completed was reached, which happens only after the command
            // succeeded.
            return job.Status == JobStatus.Completed;
        }

        private static Func<Guid, byte[]> Generator()
        {
            // Passing true to Type.GetType makes a missing type throw instead of returning null;
            // the instance is created through its parameterless constructor.
            var generator = Activator.CreateInstance(
                Type.GetType(
                    "Sitecore.Xdb.Collection.Data.SqlServer.Configuration.PartitionKeyGenerator, Sitecore.Xdb.Collection.Data.SqlServer",
                    true));
            // The generic Generate method is closed over Guid so it can be invoked; the returned
            // delegate reuses this single generator instance on every call.
            var method = generator.GetType().GetMethod("Generate")?.MakeGenericMethod(typeof(Guid));

            return value => (byte[]) method.Invoke(generator, new object[] {value});
        }
    }
}
