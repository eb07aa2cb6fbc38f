/*
 * Tests the job pipeline in-process: producers paging keys and rows, consumers turning jobs into
 * batched SQL, the runner's counts and end states, the SQL executor against a live shard,
 * QueryResult addition and the exception enricher. RecordingExecutor takes the database's place
 * for most tests. It logs each SQL text and answers reads from queued tables, so a test fixes the
 * rows first and checks the SQL afterwards. Runner tests go through RunToEnd and FakeWorker, which
 * turn plain delegates into a producer and consumer and wait for the Finished or Crashed event.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Serilog.Core;
using Serilog.Events;
using Serilog.Parsing;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Abstract;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Contact;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.ContactIdentifiersIndex;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.DeviceProfile;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Percentile;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils;
using Xunit;

namespace UpdateTool.Tests
{
    /// <summary>
    /// The rules under the jobs, through the tool's own producers, consumers, runner and helpers.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// xUnit builds a new RuleTests for each test, so every test starts with an empty executor
        /// and the succeeding default result.
        /// </summary>
        private readonly RecordingExecutor _executor = new RecordingExecutor();

        [Fact]
        public async Task ProducerSplitsRowsIntoBatchesAndGoesOnFromTheLastKey()
        {
            var start = Guid.NewGuid();
            var ids = Enumerable.Range(0, 5).Select(_ => Guid.NewGuid()).ToArray();
            _executor.Tables.Enqueue(Table(["DeviceProfileId"], ids.Select(id => new object[] { id }).ToArray()));
            // The empty second table is what the next read returns, and it ends the keyset;
            // without it, that read's Dequeue would throw.
            _executor.Tables.Enqueue(Table(["DeviceProfileId"]));
            var producer = new DeviceProfileProducer(new JobOptions { BatchSize = 2, StartId = start }, _executor);

            var jobs = await producer.ProduceAsync(CancellationToken.None);

            Assert.Equal([2, 2, 1], jobs.Select(job => job.Items.Count));
            Assert.Equal(ids, jobs.SelectMany(job => job.Items));
            // With BatchSize 2, five rows give jobs of 2, 2 and 1. The second call reads the empty
            // table and returns null, which is how a producer tells the runner it has no more
            // jobs.
            Assert.Null(await producer.ProduceAsync(CancellationToken.None));
            Assert.Contains($"'{start:D}'", _executor.Statements[0]);
            // Each read carries the last key seen, so paging moves forward instead of repeating
            // rows: the first read uses StartId, the second uses ids[4].
            Assert.Contains($"'{ids[4]:D}'", _executor.Statements[1]);
        }

        [Fact]
        public async Task ContactRowsMakeOneContactEachWithItsInteractions()
        {
            var contacts = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
            var interactions = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
            // Rows pair a contact with an interaction and come grouped by contact. The DBNull row
            // must still yield an item for its contact, with an empty interaction list.
            _executor.Tables.Enqueue(Table(["ContactId", "InteractionId"],
                [contacts[0], interactions[0]], [contacts[0], interactions[1]], [contacts[1], DBNull.Value], [contacts[2], interactions[2]]));

            // All four rows go into one job, and Single fails the test if the producer returned
            // more.
            var items = (await new ContactInfoProducer(new JobOptions(), _executor).ProduceAsync(CancellationToken.None)).Single().Items;

            Assert.Equal(contacts, items.Select(item => item.ContactId));
            Assert.Equal(interactions.Take(2), items[0].ContactInteractionIds);
            Assert.Empty(items[1].ContactInteractionIds);
            Assert.Equal([interactions[2]], items[2].ContactInteractionIds);
        }

        [Fact]
        public async Task ContactConsumerWritesTheContactKeyToItsTablesAndItsInteractionsInChunks()
        {
            var contact = new ContactInfo(Guid.NewGuid());
            var interactions = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
            interactions.ToList().ForEach(id => contact.ContactInteractionIds.AddLast(id));
            // The second contact has no interactions, so it only adds to the contact tables. Three
            // interactions with BatchSize 2 give chunks of 2 and 1.
            var job = new ContactInfoJob { Items = { contact, new ContactInfo(Guid.NewGuid()) } };

            Assert.True(await new ContactInfoConsumer(new JobOptions { BatchSize = 2 }, _executor).ConsumeAsync(job, CancellationToken.None));

            Assert.Equal(JobStatus.Completed, job.Status);
            // Interactions and InteractionFacets get 3 statements each in chunks of 2, then
            // Contacts, ContactFacets and ContactIdentifiers 2 each.
            Assert.Equal([2, 1, 2, 1, 2, 2, 2], _executor.Statements.Select(batch => batch.Count(c => c == ';')));
            var sql = string.Concat(_executor.Statements);
            // The generator turns the contact id into values, and the consumer writes the first of
            // them; the patterns below look for it as the value set before WHERE.
            var key = GeneratorFactory.Generator()(contact.ContactId)[0];
            // Each interaction id must be updated twice, in Interactions and InteractionFacets.
            // The contact id must be updated three times, once per contact table.
            Assert.All(interactions, id => Assert.Equal(2, Regex.Matches(sql, $"= {key} WHERE \\[InteractionId\\] = '{id:D}'").Count));
            Assert.Equal(3, Regex.Matches(sql, $"= {key} WHERE \\[ContactId\\] = '{contact.ContactId:D}'").Count);
        }

        [Fact]
        public async Task EmptyJobsReturnFalseAndKeepTheirStatus()
        {
            var deviceProfiles = new DeviceProfileJob();
            var index = new ContactIdentifiersIndexJob();
            var percentiles = new ContactPercentileJob();

            // With no items, each consumer must report false and send nothing, and the status
            // stays Created instead of moving on.
            Assert.False(await new DeviceProfileConsumer(new JobOptions(), _executor).ConsumeAsync(deviceProfiles, CancellationToken.None));
            Assert.False(await new ContactIdentifiersIndexConsumer(new JobOptions(), _executor).ConsumeAsync(index, CancellationToken.None));
            Assert.False(await new PercentileConsumer(_executor).ConsumeAsync(percentiles, CancellationToken.None));

            Assert.Equal([JobStatus.Created, JobStatus.Created, JobStatus.Created], [deviceProfiles.Status, index.Status, percentiles.Status]);
            Assert.Empty(_executor.Statements);
        }

        [Fact]
        public async Task FailuresLeaveTheJobFailed()
        {
            var error = new InvalidOperationException("down");
            // A throw from the executor must be caught by the consumer. It returns false, marks
            // the job Failed and keeps the same exception object in Error.
            _executor.Result = () => throw error;
            var contacts = new ContactInfoJob { Items = { new ContactInfo(Guid.NewGuid()) } };
            Assert.False(await new ContactInfoConsumer(new JobOptions(), _executor).ConsumeAsync(contacts, CancellationToken.None));
            Assert.Equal(JobStatus.Failed, contacts.Status);
            Assert.Same(error, contacts.Error);

            // A result with IsSuccess false and no exception is enough to fail each of the other
            // three consumers.
            _executor.Result = () => new QueryResult { IsSuccess = false };
            var deviceProfiles = new DeviceProfileJob { Items = { Guid.NewGuid() } };
            // Bytes 0x01 and 0xAB with hash 7 are traced by the last check into the SQL as the
            // literal 0x01AB and the number 7.
            var index = new ContactIdentifiersIndexJob { Items = { new ContactIdentifiersIndexItem([0x01, 0xAB], 7) } };
            var percentiles = new InteractionPercentileJob { Items = { Guid.NewGuid() } };
            Assert.False(await new DeviceProfileConsumer(new JobOptions(), _executor).ConsumeAsync(deviceProfiles, CancellationToken.None));
            Assert.False(await new ContactIdentifiersIndexConsumer(new JobOptions(), _executor).ConsumeAsync(index, CancellationToken.None));
            Assert.False(await new PercentileConsumer(_executor).ConsumeAsync(percentiles, CancellationToken.None));

            Assert.Equal([JobStatus.Failed, JobStatus.Failed, JobStatus.Failed], [deviceProfiles.Status, index.Status, percentiles.Status]);
            Assert.Contains("WHERE [IdentifierHash] = 7 AND [Identifier] = 0x01AB;", _executor.Statements.Last(batch => batch.Contains("ContactIdentifiersIndex")));
        }

        [Fact]
        public void RunnerFinishesWhenTheProducerHasNoMoreJobs()
        {
            // Two batches come, then null once the queue is empty. The runner must keep asking
            // until it gets null, so 2 + 1 jobs are created and all three complete.
            var batches = new Queue<DeviceProfileJob[]>([[new DeviceProfileJob(), new DeviceProfileJob()], [new DeviceProfileJob()]]);

            var progress = RunToEnd(() => batches.Count > 0 ? batches.Dequeue() : null, job => { });

            Assert.Equal(RunnerState.Finished, progress.State);
            Assert.Equal([3, 3, 0], [progress.JobsCreated, progress.JobsCompleted, progress.JobsFailed]);
        }

        [Fact]
        public void RunnerCountsAThrowingConsumerAsAFailedJob()
        {
            var error = new InvalidOperationException("bad row");
            var batches = new Queue<DeviceProfileJob[]>([[new DeviceProfileJob()]]);

            // A throwing consumer counts as one failed job with its exception kept, and the run
            // still ends Finished, not Crashed.
            var progress = RunToEnd(() => batches.Count > 0 ? batches.Dequeue() : null, job => throw error);

            Assert.Equal(RunnerState.Finished, progress.State);
            Assert.Equal([1, 0, 1], [progress.JobsCreated, progress.JobsCompleted, progress.JobsFailed]);
            Assert.Contains(error, progress.Exceptions);
        }

        [Fact]
        public void RunnerCountsAJobItsConsumerMarksFailedOnlyAsFailed()
        {
            var batches = new Queue<DeviceProfileJob[]>([[new DeviceProfileJob()]]);

            // The consumer returns normally but leaves the job Failed, so FakeWorker reports
            // false. The job must count as failed and not also as completed.
            var progress = RunToEnd(() => batches.Count > 0 ? batches.Dequeue() : null, job => job.Status = JobStatus.Failed);

            Assert.Equal(RunnerState.Finished, progress.State);
            Assert.Equal([1, 0, 1], [progress.JobsCreated, progress.JobsCompleted, progress.JobsFailed]);
        }

        [Fact]
        public async Task StopWaitsForABusyProducerAndCountsTheJobsItBringsLateAsFailed()
        {
            var busy = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            var fake = new FakeWorker { Produce = () => { busy.Set(); release.Wait(); return [new DeviceProfileJob()]; }, Consume = job => { } };
            var runner = new Runner<DeviceProfileJob>(fake, fake, new RunnerSettings { ConsumerThreadCount = 1 });
            runner.Start();
            // Stop is called only once Produce has started and is blocked, so the runner is really
            // waiting on a busy producer.
            Assert.True(busy.Wait(10000));

            var stop = runner.Stop();
            // Half a second in, Stop must still be pending, because the producer has not returned
            // yet.
            Assert.NotSame(stop, await Task.WhenAny(stop, Task.Delay(500)));
            release.Set();

            Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(10000)));
            var progress = runner.GetProgress();
            // The job handed over after Stop counts as created and failed, never as completed.
            Assert.Equal([1, 0, 1], [progress.JobsCreated, progress.JobsCompleted, progress.JobsFailed]);
        }

        [Fact]
        public void RunnerCrashesWhenTheProducerThrows()
        {
            var error = new InvalidOperationException("no table");

            // A producer throw ends the run as Crashed with the exception recorded, unlike a
            // consumer throw.
            var progress = RunToEnd(() => throw error, job => { });

            Assert.Equal(RunnerState.Crashed, progress.State);
            Assert.Contains(error, progress.Exceptions);
        }

        [Fact]
        public async Task ReadsThatFailAfterOpeningCloseTheirConnection()
        {
            using var shard = new Shard();
            // With one pooled connection, one left open makes the second call wait for the pool.
            var executor = new SqlExecutor(shard.ConnectionString + ";Max Pool Size=1;Connect Timeout=3", -1);

            for (var attempt = 0; attempt < 2; attempt++)
            {
                // ThrowsAsync demands the exact type, so both rounds must raise ArgumentException
                // itself.
                await Assert.ThrowsAsync<ArgumentException>(() => executor.ExecuteReaderAsync("SELECT 1", CancellationToken.None));
            }
        }

        [Fact]
        public void QueryResultsAddUp()
        {
            var first = new Exception("first");
            var second = new Exception("second");

            // Adding sums the rows, 2 + 3 = 5, and fails when either side fails; the failing right
            // side's exception is the one kept.
            var failed = new QueryResult { IsSuccess = true, AffectedRows = 2 } + new QueryResult { IsSuccess = false, AffectedRows = 3, Exception = second };
            // When both sides succeed and both carry exceptions, the left one, first, is kept.
            var succeeded = new QueryResult { IsSuccess = true, Exception = first } + new QueryResult { IsSuccess = true, Exception = second };

            Assert.False(failed.IsSuccess);
            Assert.Equal(5, failed.AffectedRows);
            Assert.Same(second, failed.Exception);
            Assert.True(succeeded.IsSuccess);
            Assert.Same(first, succeeded.Exception);
        }

        [Fact]
        public void EnricherCutsTheExceptionMessageOrKeepsTheTemplateText()
        {
            var seventy = new string('m', 70);

            // A 70-character message followed by more text is cut to its first 70 characters, and
            // a short one is kept whole. Each is wrapped in the fixed text and ends with a
            // newline.
            Assert.Equal($"Exception with message {seventy}. See more in log file\n", Enrich(new Exception(seventy + " and more"), "ignored"));
            Assert.Equal("Exception with message short. See more in log file\n", Enrich(new Exception("short"), "ignored"));
            // Without an exception, the raw template text is used, and its placeholder is left
            // unrendered even though the event carries Value = 5.
            Assert.Equal("Value {Value} is wrong\n", Enrich(null, "Value {Value} is wrong"));
        }

        private static DataTable Table(string[] columns, params object[][] rows)
        {
            var table = new DataTable();
            // Columns typed object take Guids and DBNull as given, and the reader from
            // CreateDataReader yields rows in the order they were added.
            columns.ToList().ForEach(column => table.Columns.Add(column, typeof(object)));
            rows.ToList().ForEach(row => table.Rows.Add(row));
            return table;
        }

        private static ProgressInfo RunToEnd(Func<DeviceProfileJob[]> produce, Action<DeviceProfileJob> consume)
        {
            var fake = new FakeWorker { Produce = produce, Consume = consume };
            var runner = new Runner<DeviceProfileJob>(fake, fake, new RunnerSettings { ConsumerThreadCount = 1 });
            // The handler is attached before Start, so a run that ends at once still completes the
            // source; TrySetResult ignores any later end event.
            var ended = new TaskCompletionSource<ProgressInfo>();
            runner.OnStatusChanged += args =>
            {
                if (args.Status == RunnerState.Finished || args.Status == RunnerState.Crashed)
                {
                    ended.TrySetResult(args.Progress);
                }
            };

            runner.Start();

            // Waits at most 10 seconds for an end state, failing the test instead of hanging.
            Assert.True(ended.Task.Wait(10000));
            return ended.Task.Result;
        }

        private static string Enrich(Exception exception, string template)
        {
            var logEvent = new LogEvent(DateTimeOffset.Now, LogEventLevel.Error, exception, new MessageTemplateParser().Parse(template), [new LogEventProperty("Value", new ScalarValue(5))]);
            new ExceptionEnricher().Enrich(logEvent, new PropertyFactory());
            // The enricher adds its text as CustomMessage through the factory. That factory always
            // makes a ScalarValue, so the cast holds.
            return ((ScalarValue)logEvent.Properties["CustomMessage"]).Value.ToString();
        }

        private class PropertyFactory : ILogEventPropertyFactory
        {
            public LogEventProperty CreateProperty(string name, object value, bool destructureObjects = false) => new LogEventProperty(name, new ScalarValue(value));
        }

        private class FakeWorker : IProducer<DeviceProfileJob>, IConsumer<DeviceProfileJob>
        {
            public Func<DeviceProfileJob[]> Produce { get; set; }

            public Action<DeviceProfileJob> Consume { get; set; }

            /// <summary>
            /// LongRunning gives Produce its own thread, so a Produce that blocks, as in the stop
            /// test, holds no pool thread. A null from Produce passes through as the end signal.
            /// </summary>
            public Task<ICollection<DeviceProfileJob>> ProduceAsync(CancellationToken token) => Task.Factory.StartNew<ICollection<DeviceProfileJob>>(this.Produce, TaskCreationOptions.LongRunning);

            public Task<bool> ConsumeAsync(DeviceProfileJob job, CancellationToken token)
            {
                // Consume runs synchronously, so a throw leaves ConsumeAsync directly instead of
                // as a faulted task. Otherwise success is reported unless the job was marked
                // Failed.
                this.Consume(job);
                return Task.FromResult(job.Status != JobStatus.Failed);
            }
        }
    }

    /// <summary>
    /// Records the SQL it gets; readers answer with the given tables in turn.
    /// </summary>
    internal class RecordingExecutor : ISqlExecutor
    {
        /// <summary>
        /// Each reader and non-query text is appended in call order, so tests pick reads and
        /// batches by position.
        /// </summary>
        public List<string> Statements { get; } = new List<string>();

        /// <summary>
        /// Each read dequeues one table, and an empty queue throws, so a test must queue a table
        /// for every read it expects.
        /// </summary>
        public Queue<DataTable> Tables { get; } = new Queue<DataTable>();

        /// <summary>
        /// Called once per non-query; tests replace it with one that throws or returns a failed
        /// result.
        /// </summary>
        public Func<QueryResult> Result { get; set; } = () => new QueryResult { IsSuccess = true };

        public Task<DbDataReader> ExecuteReaderAsync(string text, CancellationToken token)
        {
            this.Statements.Add(text);
            return Task.FromResult<DbDataReader>(this.Tables.Dequeue().CreateDataReader());
        }

        public Task<QueryResult> ExecuteNonQueryAsync(string query, CancellationToken token)
        {
            this.Statements.Add(query);
            return Task.FromResult(this.Result());
        }
    }
}
