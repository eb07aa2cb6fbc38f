/*
 * Parses command-line options, then starts one producer/consumer update job against an xDB
 * collection shard database. The -c name selects a factory in a case-insensitive registry. The
 * factory receives the parsed options and a retrying SQL executor and returns a runner. The runner
 * starts in the background while the console loop takes stop, status and exit commands. The
 * process exits when the runner reports Finished (code 0) or Crashed (code 1), after printing
 * final progress. Logging writes everything to an hourly rolling file and shows only Information
 * and Error events on the console.
 */
using Microsoft.Extensions.CommandLineUtils;
using Serilog;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Contact;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.ContactIdentifiersIndex;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.DeviceProfile;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Percentile;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool
{
    internal class Program
    {
        /// <summary>
        /// Built once at type initialisation. The keys are the only valid -c values, and the same
        /// keys are listed in the -c help text.
        /// </summary>
        private static readonly Dictionary<string, Func<Options, ISqlExecutor, IRunner>> RunnerRegistrations = Register();

        /// <summary>
        /// The comparer ignores case, so "Contacts" and "contacts" both find the same entry at
        /// validation and at lookup. Each factory pairs a producer with a consumer and gives both
        /// the same ISqlExecutor. Only the contactIdentifierIndexes producer also receives
        /// ReadBatchSize. The two percentile jobs share PercentileConsumer, which takes only the
        /// executor.
        /// </summary>
        private static Dictionary<string, Func<Options, ISqlExecutor, IRunner>> Register() => new Dictionary<string, Func<Options, ISqlExecutor, IRunner>>(StringComparer.InvariantCultureIgnoreCase)
        {
            {"deviceProfiles", (opt,sql )=>new Runner<DeviceProfileJob>(new DeviceProfileProducer(opt.JobOptions,sql), new DeviceProfileConsumer(opt.JobOptions,sql),opt.RunnerSettings) },
            {"deviceProfileFacets", (opt,sql )=>new Runner<DeviceProfileFacetsJob>(new DeviceProfileFacetsProducer(opt.JobOptions,sql), new DeviceProfileFacetsConsumer(opt.JobOptions,sql),opt.RunnerSettings) },
            {"contacts", (opt,sql )=>new Runner<ContactInfoJob>(new ContactInfoProducer(opt.JobOptions,sql), new ContactInfoConsumer(opt.JobOptions,sql),opt.RunnerSettings) },
            {"contactIdentifierIndexes", (opt,sql )=>new Runner<ContactIdentifiersIndexJob>(new ContactIdentifiersIndexProducer(opt.JobOptions,sql,opt.JobOptions.ReadBatchSize), new ContactIdentifiersIndexConsumer(opt.JobOptions,sql),opt.RunnerSettings) },
            {"contactPercentile", (opt,sql )=>new Runner<ContactPercentileJob>(new ContactPercentileProducer(opt.JobOptions,sql), new PercentileConsumer(sql),opt.RunnerSettings) },
            {"interactionPercentile", (opt,sql )=>new Runner<InteractionPercentileJob>(new InteractionPercentileProducer(opt.JobOptions,sql),new PercentileConsumer(sql),opt.RunnerSettings) }
        };
        static void Main(string[] args)
        {
            // With throwOnUnexpectedArg set, an unknown option throws from Execute, and the catch
            // at the end of Main logs it.
            var app = new CommandLineApplication(throwOnUnexpectedArg: true)
            {
                Name = "Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.exe",
                Description = "Application allows update Sitecore XConnect collection data."
            };

            // The file sink takes every level and rolls hourly. Each file is capped at 1 GB, and
            // 31 files are kept. The path is resolved from the entry assembly's folder, not the
            // working directory. Warning and Debug events therefore reach only the file.
            Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.File(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "logs\\UpateLog.txt"),
                    Serilog.Events.LogEventLevel.Verbose,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1024 * 1024 * 1024, //limit size of file 1 GB
                    retainedFileCountLimit: 31, //number of log files
                    rollingInterval: RollingInterval.Hour)
            .WriteTo.Logger(x =>
            {
                // Exact-level filter: only Information events reach this console sink, so status
                // lines print with a short timestamp.
                x.Filter.ByIncludingOnly(e => e.Level == Serilog.Events.LogEventLevel.Information)
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
            })
            .WriteTo.Logger(x =>
            {
                // Only Error events reach this sink, and they print the CustomMessage that
                // ExceptionEnricher builds instead of the full exception.
                x.Filter.ByIncludingOnly(e => e.Level == Serilog.Events.LogEventLevel.Error)
                .Enrich.With(new ExceptionEnricher())
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {CustomMessage}");
            })
            .CreateLogger();

            app.HelpOption("-?|-h|--help");
            var connectionString = app.Option("-s|--connectionString", "Shard connection string", CommandOptionType.SingleValue);
            var commandToExecute = app.Option("-c|--cmd", "Name of command to execute: " + string.Join(", ", RunnerRegistrations.Keys), CommandOptionType.SingleValue);
            var startId = app.Option("-si|--startId", "Start from Id", CommandOptionType.SingleValue);
            var consumersNumber = app.Option("-cn|--consumersNumber", "Number of consumers (max 255)", CommandOptionType.SingleValue);
            var jobBatchSize = app.Option("-bs|--batchSize", "Size of job batch (max 2000)", CommandOptionType.SingleValue);
            var timeOut = app.Option("-t|--timeout", "Command query timeout, sec(default:30, max 3600)", CommandOptionType.SingleValue);

            app.OnExecute(() =>
            {
                // Any of these cases shows the hint and exits with code 1 before any job is
                // created: a missing connection string, a missing command, or a name with no
                // registry entry.
                if (!connectionString.HasValue() || !commandToExecute.HasValue() || !RunnerRegistrations.ContainsKey(commandToExecute.Value().ToLowerInvariant()))
                {
                    app.ShowHint();
                    Environment.Exit(1);
                }

                var runnerSettings = new RunnerSettings();

                var jobOptions = new JobOptions
                {
                    ConnectionString = connectionString.Value(),
                };

                if (startId.HasValue())
                {
                    // An unparseable value leaves value as Guid.Empty, which is also StartId's
                    // default.
                    Guid.TryParse(startId.Value(), out var value);
                    jobOptions.StartId = value;
                }

                if (consumersNumber.HasValue())
                {
                    // byte.TryParse fails for anything outside 0–255 or not numeric, and zero is
                    // refused separately, so the accepted range is 1–255. For example, "300" fails
                    // to parse and exits with code 1.
                    if (!byte.TryParse(consumersNumber.Value(), out var value)
                        || value == 0)
                    {
                        Log.Error("Number of consumers should be between 1 and 255 ");
                        Environment.Exit(1);
                    }
                    runnerSettings.ConsumerThreadCount = value;
                }

                if (jobBatchSize.HasValue())
                {
                    // Values below 1 and over 2000 are rejected.
                    if (!int.TryParse(jobBatchSize.Value(), out var value)
                        || value < 1 || value > 2000)
                    {
                        Log.Error("Job batch size should be between 1 and 2000 ");
                        Environment.Exit(1);
                    }
                    jobOptions.BatchSize = value;
                }

                if (timeOut.HasValue())
                {
                    // As with batch size, values below 1 and over 3600 are rejected.
                    if (!int.TryParse(timeOut.Value(), out var value)
                       || value < 1 || value > 3600)
                    {
                        Log.Error("Timeout value batch size should be between 1 and 3600");
                        Environment.Exit(1);
                    }
                    runnerSettings.TimeOut = value;
                }

                // Job-level settings and runner-level settings travel together into the registry
                // factory.
                var options = new Options { JobOptions = jobOptions, RunnerSettings = runnerSettings };
                return Run(commandToExecute.Value(), options);
            });

            // Exceptions that escape option parsing or Run are logged here. The file gets the full
            // text, and the console gets the truncated form.
            try
            {
                app.Execute(args);
            }
            catch (Exception ex)
            {
                Log.Error(ex,$"{ex}");
            }
        }

        private static int Run(string command, Options options)
        {
            // A single retrying executor is shared by the producer and consumer. Its command
            // timeout comes from RunnerSettings, so -t applies to every query the job runs.
            ISqlExecutor sqlExecutor = new RetryebleSqlExecutor(new SqlExecutor(options.JobOptions.ConnectionString, options.RunnerSettings.TimeOut));

            var runner = RunnerRegistrations[command].Invoke(options, sqlExecutor);
            // The handler is attached before Start so that a Finished or Crashed state raised
            // early is still seen.
            runner.OnStatusChanged += Runner_OnStatusChanged;

            runner.Start();

            // The loop ends only on "exit". Finishing or crashing ends the process through
            // Environment.Exit in the status handler.
            while (true)
            {
                Console.WriteLine("Enter command (stop, status, exit): ");
                var input = Console.ReadLine();
                // Matching is exact and case-sensitive; any other input just prompts again.
                switch (input)
                {
                    case null:
                        // Input has ended; the process ends when the runner finishes or crashes.
                        Thread.Sleep(Timeout.Infinite);
                        break;
                    case "exit":
                        // Returns from Run without calling Stop on the runner.
                        return 0;
                    case "status":
                        // Prints a snapshot without changing the runner's state.
                        PrintProgress(runner.GetProgress());
                        break;
                    case "stop":
                        // Blocks this thread until the runner's stop task completes, then prompts
                        // again.
                        runner.Stop().ConfigureAwait(false).GetAwaiter().GetResult();
                        break;
                }
            }
        }
        /// <summary>
        /// Writes one Information line with state, elapsed time and job counts. It then logs each
        /// collected exception as an Error, so the console shows only its truncated message.
        /// </summary>
        private static void PrintProgress(ProgressInfo progressInfo)
        {
            Log.Information(string.Join(" ", progressInfo.State, "elapsed: ", progressInfo.Elapsed, "created jobs:", progressInfo.JobsCreated, "failed jobs:", progressInfo.JobsFailed, "completed jobs:", progressInfo.JobsCompleted));

            if (progressInfo.Exceptions.Count > 0)
            {
                foreach (var ex in progressInfo.Exceptions)
                {
                    Log.Error(ex, $"{ex}");
                }
            }
        }

        /// <summary>
        /// Reacts only to the two terminal states, printing final progress and then exiting with 0
        /// for Finished or 1 for Crashed; other states are ignored.
        /// </summary>
        private static void Runner_OnStatusChanged(RunnerStatusChangedEventArgs args)
        {
            if (args.Status == RunnerState.Finished)
            {
                PrintProgress(args.Progress);
                Environment.Exit(0);
            }
            if(args.Status == RunnerState.Crashed)
            {
                PrintProgress(args.Progress);
                Environment.Exit(1);
            }
        }
    }
}
