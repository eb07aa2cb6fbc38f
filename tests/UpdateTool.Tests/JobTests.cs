/*
 * Checks the update tool's jobs from end to end: each test seeds rows through Shard.Scalar, runs
 * one command through Shard.Run or ToolRun, then reads columns back and compares them with values
 * computed here. Expected shard keys come from the first byte of a GeneratorFactory generator, and
 * expected percentiles from Fnv1AHashPercentileGenerator. Each test that fills values also seeds
 * one row whose value is already set and asserts that it stays as it was, so a job may touch only
 * rows that still lack a value. The remaining tests cover option checks, help output, crash
 * logging, and console commands typed during a run.
 */
using System;
using System.IO;
using System.Linq;
using Sitecore.Xdb.Collection.Sampling;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils;
using Xunit;

namespace UpdateTool.Tests
{
    /// <summary>
    /// Each job run as a user runs it: the SQL Server stand-in over a fresh database, the built tool
    /// pointed at it with -s.
    /// </summary>
    public class JobTests
    {
        private static readonly Func<Guid, byte[]> Generate = GeneratorFactory.Generator();

        /// <summary>
        /// Widened to long because the assertions compare it with the object ShardKey returns, and
        /// a boxed byte or int would not equal a boxed long.
        /// </summary>
        private static long Key(Guid id) => Generate(id)[0];

        private static void Finish(ToolRun run)
        {
            // Both checks are needed: a crashed run prints "Crashed elapsed:" instead of the
            // finish line, as the crash test below shows.
            Assert.Equal(0, run.Exit());
            Assert.Contains("Finished elapsed:", run.Output);
        }

        /// <summary>
        /// The table and column names are spliced into the SQL text because they cannot be
        /// parameters; only the id is passed as $0.
        /// </summary>
        private static object ShardKey(Shard shard, string table, string idColumn, object id) =>
            shard.Scalar($"SELECT ShardKey FROM {table} WHERE {idColumn} = $0", id);

        [Theory]
        [InlineData("deviceProfiles", "DeviceProfiles", "INSERT INTO DeviceProfiles VALUES ($0, $1)")]
        [InlineData("deviceProfileFacets", "DeviceProfileFacets", "INSERT INTO DeviceProfileFacets VALUES ($0, 'Device', $1)")]
        public void DeviceProfileCommandsFillMissingShardKeys(string command, string table, string insert)
        {
            using var shard = new Shard();
            var ids = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
            var done = Guid.NewGuid();
            ids.ToList().ForEach(id => shard.Scalar(insert, id, DBNull.Value));
            // This key is one off from what the job would compute, and % 256 keeps it within
            // 0..255 (a Key of 255 gives 0), so it never equals Key(done), and an overwrite would
            // fail the assertion.
            shard.Scalar(insert, done, (Key(done) + 1) % 256);

            Finish(shard.Run("-c", command));

            Assert.All(ids, id => Assert.Equal(Key(id), ShardKey(shard, table, "DeviceProfileId", id)));
            Assert.Equal((Key(done) + 1) % 256, ShardKey(shard, table, "DeviceProfileId", done));
        }

        [Fact]
        public void ContactsCommandPutsTheContactKeyOnItsRowsAndItsInteractions()
        {
            using var shard = new Shard();
            Guid withInteractions = Guid.NewGuid(), without = Guid.NewGuid(), done = Guid.NewGuid();
            var interactions = new[] { Guid.NewGuid(), Guid.NewGuid() };
            foreach (var contact in new[] { withInteractions, without, done })
            {
                // Every contact starts with a NULL shard key in all three contact tables, so each
                // table's fill can be checked separately.
                shard.Scalar("INSERT INTO Contacts VALUES ($0, NULL, 0)", contact);
                shard.Scalar("INSERT INTO ContactFacets VALUES ($0, 'Personal', NULL)", contact);
                shard.Scalar("INSERT INTO ContactIdentifiers VALUES ($0, 'email', randomblob(8), NULL)", contact);
            }

            foreach (var interaction in interactions)
            {
                // Both interactions belong to withInteractions; the second value is the contact id
                // that their key must come from.
                shard.Scalar("INSERT INTO Interactions VALUES ($0, $1, NULL, 0)", interaction, withInteractions);
                shard.Scalar("INSERT INTO InteractionFacets VALUES ($0, 'Web', NULL)", interaction);
            }

            // Only the Contacts row of done gets a key, and its facets stay NULL. The assertion at
            // the end shows that a contact whose own row already has a key is skipped in every
            // table, not just in Contacts.
            shard.Scalar("UPDATE Contacts SET ShardKey = 0 WHERE ContactId = $0", done);

            Finish(shard.Run("-c", "contacts"));

            foreach (var table in new[] { "Contacts", "ContactFacets", "ContactIdentifiers" })
            {
                Assert.Equal(Key(withInteractions), ShardKey(shard, table, "ContactId", withInteractions));
                Assert.Equal(Key(without), ShardKey(shard, table, "ContactId", without));
            }

            foreach (var table in new[] { "Interactions", "InteractionFacets" })
            {
                // Interactions take their contact's key, not one derived from their own id.
                Assert.All(interactions, id => Assert.Equal(Key(withInteractions), ShardKey(shard, table, "InteractionId", id)));
            }

            Assert.Equal(DBNull.Value, ShardKey(shard, "ContactFacets", "ContactId", done));
        }

        [Fact]
        public void ContactIdentifierIndexesCommandKeysRowsByTheirIdentifierBytes()
        {
            using var shard = new Shard();
            // Identifiers are hashed as raw byte arrays, here of 3, 2 and 16 bytes, so this
            // generator takes bytes rather than a Guid, unlike Generate.
            var generate = GeneratorFactory.GeneratorFromArray();
            var identifiers = new[] { new byte[] { 1, 2, 3 }, new byte[] { 0xAB, 0 }, Guid.NewGuid().ToByteArray() };
            var done = new byte[] { 0xFF };
            const string insert = "INSERT INTO ContactIdentifiersIndex VALUES ($0, $1, 'email', $2, $3)";
            for (var index = 0; index < identifiers.Length; index++)
            {
                shard.Scalar(insert, identifiers[index], index - 1, Guid.NewGuid(), DBNull.Value);
            }

            shard.Scalar(insert, done, 5, Guid.NewGuid(), (generate(done)[0] + 1) % 256);

            Finish(shard.Run("-c", "contactIdentifierIndexes"));

            // The expected byte is cast to long so that it equals the boxed value read back.
            Assert.All(identifiers, id => Assert.Equal((long)generate(id)[0], ShardKey(shard, "ContactIdentifiersIndex", "Identifier", id)));
            Assert.Equal((long)(generate(done)[0] + 1) % 256, ShardKey(shard, "ContactIdentifiersIndex", "Identifier", done));
        }

        [Theory]
        [InlineData("contactPercentile", "Contacts", "ContactId", "INSERT INTO Contacts VALUES ($0, NULL, $1)")]
        [InlineData("interactionPercentile", "Interactions", "InteractionId", "INSERT INTO Interactions VALUES ($0, $0, NULL, $1)")]
        public void PercentileCommandsFillPercentilesOfZeroOrLess(string command, string table, string idColumn, string insert)
        {
            using var shard = new Shard();
            var ids = new[] { Guid.NewGuid(), Guid.NewGuid() };
            var done = Guid.NewGuid();
            // Both 0 and -1 count as missing, which covers the "zero or less" rule on both sides,
            // while 0.5 must survive.
            shard.Scalar(insert, ids[0], 0.0);
            shard.Scalar(insert, ids[1], -1.0);
            shard.Scalar(insert, done, 0.5);

            Finish(shard.Run("-c", command));

            var generator = new Fnv1AHashPercentileGenerator();
            // Compared to 12 decimal places rather than exactly.
            Assert.All(ids, id => Assert.Equal(generator.GetSamplePercentile(id), (double)shard.Scalar($"SELECT Percentile FROM {table} WHERE {idColumn} = $0", id), 12));
            Assert.Equal(0.5, shard.Scalar($"SELECT Percentile FROM {table} WHERE {idColumn} = $0", done));
        }

        [Fact]
        public void StartIdLeavesLowerIdsAlone()
        {
            using var shard = new Shard();
            // Only the first group differs, so the three ids follow in plain order.
            var ids = new[] { "10000000", "20000000", "30000000" }.Select(prefix => Guid.Parse(prefix + "-0000-0000-0000-000000000000")).ToArray();
            ids.ToList().ForEach(id => shard.Scalar("INSERT INTO DeviceProfiles VALUES ($0, NULL)", id));

            Finish(shard.Run("-c", "deviceProfiles", "-si", ids[1].ToString()));

            // The start id itself is processed, as ids[1] shows, and only the lower id keeps its
            // NULL.
            Assert.Equal(DBNull.Value, ShardKey(shard, "DeviceProfiles", "DeviceProfileId", ids[0]));
            Assert.Equal(Key(ids[1]), ShardKey(shard, "DeviceProfiles", "DeviceProfileId", ids[1]));
            Assert.Equal(Key(ids[2]), ShardKey(shard, "DeviceProfiles", "DeviceProfileId", ids[2]));
        }

        [Fact]
        public void OutOfRangeOptionsPrintTheirErrorAndExitWithOne()
        {
            // Each value lies just outside the range its message names: 256 is over 255, 2001 is
            // over 2000, and 0 is under 1.
            foreach (var (option, value, message) in new[]
            {
                ("-cn", "256", "Number of consumers should be between 1 and 255"),
                ("-bs", "2001", "Job batch size should be between 1 and 2000"),
                ("-t", "0", "Timeout value batch size should be between 1 and 3600")
            })
            {
                var run = new ToolRun("-s", "Server=127.0.0.1,1", "-c", "contacts", option, value);
                Assert.Equal(1, run.Exit());
                Assert.Contains(message, run.Output);
            }
        }

        [Fact]
        public void MissingOrUnknownArgumentsShowTheHintTheHelpOrTheError()
        {
            // The cases are: no server given, no command given, and an unknown command name.
            foreach (var args in new[] { new[] { "-c", "contacts" }, new[] { "-s", "x" }, new[] { "-s", "x", "-c", "unknown" } })
            {
                var run = new ToolRun(args);
                Assert.Equal(1, run.Exit());
                Assert.Contains("Specify --help for a list of available options and commands.", run.Output);
            }

            var help = new ToolRun("-h");
            Assert.Equal(0, help.Exit());
            Assert.Contains("deviceProfiles, deviceProfileFacets, contacts, contactIdentifierIndexes, contactPercentile, interactionPercentile", help.Output);

            var unknown = new ToolRun("-s", "x", "-c", "contacts", "-x");
            // The exit code is not asserted here; only the error line on the console is checked.
            unknown.Exit();
            Assert.Contains("ERR] Exception with message Unrecognized option '-x'. See more in log file", unknown.Output);
        }

        [Fact]
        public void RunWithoutTablesCrashesWithShortErrorOnConsoleAndFullOneInTheLogFile()
        {
            // One second before the run; log files last written since then are taken as this
            // run's.
            var started = DateTime.Now.AddSeconds(-1);
            using var shard = new Shard(withSchema: false);

            var run = shard.Run("-c", "deviceProfiles");

            Assert.Equal(1, run.Exit());
            Assert.Contains("INF] Crashed elapsed:", run.Output);
            Assert.Contains("ERR] Exception with message SQLite Error 1: 'no such table: xdb_collection.DeviceProfiles'", run.Output);
            // The console shows no stack trace, while the log file checked below must hold both
            // the full exception and its "   at " lines.
            Assert.DoesNotContain("   at ", run.Output);
            var logs = Directory.GetFiles(AppContext.BaseDirectory, "*UpateLog*").Where(file => File.GetLastWriteTime(file) >= started);
            Assert.Contains(logs.Select(File.ReadAllText), log => log.Contains("ERR] System.Data.SqlClient.SqlException (0x80131904): SQLite Error 1: 'no such table") && log.Contains("   at "));
        }

        [Fact]
        public void StatusStopAndExitAnswerWhileARunIsGoing()
        {
            using var shard = new Shard();
            // Seeds 2500 device profiles whose ids printf builds as
            // 00000001-0000-0000-0000-000000000000 and up, all with NULL shard keys.
            shard.Scalar("WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 2500) INSERT INTO DeviceProfiles SELECT printf('%08d-0000-0000-0000-000000000000', i), NULL FROM n");
            const string missing = "SELECT COUNT(*) FROM DeviceProfiles WHERE ShardKey IS NULL";

            // A batch size of 2 and one consumer keep the run going long enough for the typed
            // commands to arrive while it is still running.
            var exited = shard.Run("-c", "deviceProfiles", "-bs", "2", "-cn", "1");
            exited.Type("status");
            exited.WaitFor("INF] Running elapsed:");
            exited.Type("exit");
            Assert.Equal(0, exited.Exit());
            var left = (long)shard.Scalar(missing);
            // Exit must end the run with code 0 while fewer than 500 of the 2500 rows have been
            // filled.
            Assert.True(left > 2000, $"{left}");

            // Stop lets the jobs already queued, at most one page of 2000 rows, finish and reads no
            // further.
            var stopped = shard.Run("-c", "deviceProfiles", "-bs", "2", "-cn", "1");
            stopped.Type("stop");
            Finish(stopped);
            // The second run may fill anywhere from none of the remaining rows up to 2000 of them.
            Assert.InRange((long)shard.Scalar(missing), left - 2000, left);
        }
    }
}
