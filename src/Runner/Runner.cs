/*
 * Runs a producer-consumer pipeline over a blocking queue. Producer loops call ProduceAsync and
 * enqueue each returned job, while a fixed number of consumer loops take jobs off the queue and
 * hand them to the consumer. Job status events feed atomic counters, and every state or progress
 * change is published through OnStatusChanged together with a progress snapshot. A null batch from
 * the producer completes the queue, which lets the consumers drain it and end; once the last
 * consumer ends, the runner reports its final state. Stop completes the queue, waits for all loops
 * and then disposes the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Abstract;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner
{
    internal class Runner<T> : IRunner where T : class, IJobStatus
    {
        private readonly IConsumer<T> _consumer;

        private readonly List<Task> _consumersTasks = new List<Task>();

        /// <summary>
        /// Holds at most 16 exceptions: ChangeStatus adds one only while Count is below Capacity,
        /// so the list never grows past its initial 16.
        /// </summary>
        private readonly List<Exception> _exceptions = new List<Exception>(16);

        private readonly IProducer<T> _producer;

        private readonly List<Task> _producersTasks = new List<Task>();

        private readonly RunnerSettings _settings;

        /// <summary>
        /// These counters change only through Interlocked calls in AddJobStatus, and are reset in
        /// Start.
        /// </summary>
        private int _completedJobs;

        private int _createdJobs;

        private int _failedJobs;

        private BlockingCollection<T> _queue;

        private Stopwatch _stopwatch;

        /// <summary>
        /// Non-null while a run is active; Start returns early when it is set, and the stopping
        /// task clears it at the end.
        /// </summary>
        private CancellationTokenSource _tokenSource;

        public Runner(IProducer<T> producer, IConsumer<T> consumer, RunnerSettings settings)
        {
            _producer = producer;
            _consumer = consumer;
            _settings = settings;
        }

        public RunnerState CurrentStatus { get; private set; }

        public TimeSpan ElapsedTime => _stopwatch?.Elapsed ?? TimeSpan.Zero;

        public void Start()
        {
            if (_tokenSource != null)
            {
                return;
            }

            // Task lists and counters are reset so the same runner can start again after a
            // completed Stop.
            _consumersTasks.Clear();
            _producersTasks.Clear();

            _createdJobs = 0;
            _failedJobs = 0;
            _completedJobs = 0;

            this.ChangeStatus(RunnerState.Starting);

            _tokenSource = new CancellationTokenSource();
            // A fresh queue for each run, since Stop completes and disposes the previous one.
            _queue = new BlockingCollection<T>(new ConcurrentQueue<T>());

            for (var index = 0; index < _settings.ConsumerThreadCount; index++)
            {
                // Copies the index so each lambda captures its own value rather than the single
                // loop variable.
                var ind = index;
                // StartNew with an async lambda returns a task of a task; Unwrap gives a task that
                // ends when the whole RunConsumer loop ends, not at its first await.
                var loopTask = Task.Factory.StartNew(
                        async () => { await this.RunConsumer(ind, _tokenSource.Token).ConfigureAwait(false); },
                        TaskCreationOptions.LongRunning)
                    .Unwrap();

                // Each consumer's end triggers ConsumerFinishAction, which reports a final state
                // only once no consumer is still running.
                loopTask.ContinueWith(this.ConsumerFinishAction, _tokenSource.Token, TaskContinuationOptions.None, TaskScheduler.Current);

                _consumersTasks.Add(loopTask);
            }

            for (var index = 0; index < _settings.ProducerThreadCount; index++)
            {
                var ind = index;
                // Unwrapped like the consumers, so Stop waits for the whole producer loop.
                _producersTasks.Add(Task.Factory.StartNew(
                    () => this.RunProducer(ind, _tokenSource.Token), TaskCreationOptions.LongRunning).Unwrap());
            }

            // Running is set only after all loops have been started, so the loops may already be
            // working while the status still reads Starting.
            this.ChangeStatus(RunnerState.Running);
        }

        public Task Stop()
        {
            if (this.CurrentStatus == RunnerState.Running)
            {
                lock (this)
                {
                    // Checked again under the lock so that two concurrent Stop calls start only
                    // one stopping task; in any other state Stop returns a completed task and does
                    // nothing.
                    if (this.CurrentStatus == RunnerState.Running)
                    {
                        this.ChangeStatus(RunnerState.Stopping);
                        return Task.Run(
                            () =>
                            {
                                // Completing the queue makes producer loops leave at their next
                                // check, and lets consumer loops end once the jobs already queued
                                // are drained.
                                _queue.CompleteAdding();
                                // Producers are waited for before consumers, and the queue is
                                // disposed only after both, so no loop is still using it when it
                                // is disposed.
                                Task.WaitAll(_producersTasks.ToArray());
                                Task.WaitAll(_consumersTasks.ToArray());
                                _queue.Dispose();

                                this.ChangeStatus(RunnerState.Stopped);
                                // Clearing the token source is what allows Start to run again.
                                _tokenSource = null;

                            });
                    }
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Counters are read without a lock, so the three numbers may come from slightly different
        /// moments; the exceptions are copied under the lock their writers take.
        /// </summary>
        public ProgressInfo GetProgress()
        {
            lock (_exceptions)
            {
                return new ProgressInfo
                {
                    JobsCompleted = _completedJobs,
                    JobsCreated = _createdJobs,
                    JobsFailed = _failedJobs,
                    State = this.CurrentStatus,
                    Exceptions = _exceptions.ToList(),
                    Elapsed = this.ElapsedTime
                };
            }
        }

        #region Events

        public event StatusChanged OnStatusChanged;

        #endregion

        private void ConsumerFinishAction(Task task)
        {
            task.Wait();
            lock (this)
            {
                // Returns while any consumer is still running, so only the call for the last
                // consumer to end goes on to report a state.
                if (_consumersTasks.Any(x => !x.IsCanceled && !x.IsCompleted && !x.IsFaulted))
                {
                    return;
                }

                // If a consumer faulted, Crashed is reported with the first faulted consumer's
                // exception.
                if (_consumersTasks.Any(x => x.IsFaulted))
                {
                    this.ChangeStatus(RunnerState.Crashed, _consumersTasks.First(x => x.IsFaulted).Exception);
                }

                // Stop clears the token source once the consumers are done, which may be before
                // this check.
                if (_consumersTasks.Any(x => x.IsCanceled) || _tokenSource?.Token.IsCancellationRequested == true)
                {
                    this.ChangeStatus(RunnerState.Stopped);
                }

                // Finished is reported last, after any Crashed or Stopped event, and stops the
                // stopwatch if it is still running.
                this.ChangeStatus(RunnerState.Finished);
            }
        }

        private async Task RunConsumer(int consumerIndex, CancellationToken cancellationToken)
        {
            this.LogInfo($"Started consumer {_consumer.GetType().FullName} #{consumerIndex}");

            // GetConsumingEnumerable blocks until a job arrives and ends once the queue is
            // completed and empty; cancelling the token makes it throw OperationCanceledException
            // instead.
            foreach (var job in _queue.GetConsumingEnumerable(cancellationToken))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // The runner subscribes only here, after the producer has already set Queued, so
                // only transitions made during consumption are counted.
                job.OnStatusChanged += this.Job_OnStatusChanged;

                try
                {
                    await _consumer.ConsumeAsync(job, cancellationToken).ConfigureAwait(false);
                    // A job its consumer marked Failed stays failed; setting Completed again after
                    // a consumer already set it raises no event, since BaseJob ignores unchanged
                    // values.
                    if (job.Status != JobStatus.Failed)
                    {
                        job.Status = JobStatus.Completed;
                    }
                }
                catch (Exception e)
                {
                    // An exception from the consumer fails only this job, and the loop goes on to
                    // the next one.
                    Log.Error(e, $"Consumer {consumerIndex} is failed with exception.");
                    // Error is set before Status, so for BaseJob jobs the status event carries the
                    // exception into the runner's exception list.
                    job.Error = e;
                    job.Status = JobStatus.Failed;
                }
            }

            this.LogInfo($"Stopped consumer {_consumer.GetType().FullName} #{consumerIndex}");
        }

        private void Job_OnStatusChanged(object sender, JobStatusChangedEventArgs args)
        {
            // Only Completed and Failed move the counters; any other transition, such as Queued,
            // is ignored.
            if (args.NewStatus == JobStatus.Completed)
            {
                this.AddJobStatus(completed: 1);
            }

            if (args.NewStatus == JobStatus.Failed)
            {
                this.AddJobStatus(failed: 1, ex: args.Error);
            }
        }

        private async Task RunProducer(int producerIndex, CancellationToken cancellationToken)
        {
            this.LogInfo($"Started producer {_producer.GetType().FullName} #{producerIndex}");

            // Ends on cancellation or once the queue stops accepting items, whether another
            // producer's empty read or Stop completed it.
            while (!(cancellationToken.IsCancellationRequested || _queue.IsAddingCompleted))
            {
                // Back-pressure: with MaxQueueLength 50 the producer pauses in one-second steps
                // while more than 50 jobs wait, so with a single producer the queue can reach 50
                // plus one batch.
                if (_queue.Count > _settings.MaxQueueLength)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
                    continue;
                }

                ICollection<T> jobs = null;
                try
                {
                    jobs = await _producer.ProduceAsync(cancellationToken).ConfigureAwait(false);

                    if (jobs?.Count > 0)
                    {
                        Log.Debug($"Producer {producerIndex}: {jobs.Count} jobs were created");
                    }
                }
                catch (Exception ex)
                {
                    // A producer failure reports Crashed but leaves jobs null, so the check below
                    // completes the queue and this producer ends; consumers still drain what is
                    // already queued.
                    this.ChangeStatus(RunnerState.Crashed, ex);
                    Log.Error(ex, $"Producer {producerIndex} is failed with exception.");
                }

                if (jobs == null)
                {
                    // Completing the queue also stops every other producer at its next loop check.
                    _queue.CompleteAdding();
                    break;
                }

                // Every returned job counts as created, whether or not it is later enqueued; an
                // empty list adds 0 and the loop simply reads again.
                this.AddJobStatus(jobs.Count);
                foreach (var job in jobs)
                {
                    job.Status = JobStatus.Queued;
                    // TryAdd throws once adding is completed, for example after Stop; such jobs are
                    // counted as failed through the same status event the consumers use.
                    var added = false;
                    try
                    {
                        added = _queue.TryAdd(job);
                    }
                    catch (InvalidOperationException)
                    {
                    }

                    if (!added)
                    {
                        // Subscribing just before setting Failed makes this job count exactly once
                        // as failed.
                        job.OnStatusChanged += this.Job_OnStatusChanged;
                        job.Status = JobStatus.Failed;
                    }
                }

                jobs = null;
            }

            this.LogInfo($"Stopped producer {_producer.GetType().FullName} #{producerIndex}");
        }

        private void LogInfo(string info)
        {
            Log.Information(info);
        }

        private void ChangeStatus(RunnerState status, Exception ex = null, bool progressChanged = false)
        {
            // Starting creates and starts a new stopwatch, so ElapsedTime restarts from zero on
            // each run.
            if (status == RunnerState.Starting)
            {
                lock (this)
                {
                    if (status == RunnerState.Starting)
                    {
                        _stopwatch = new Stopwatch();
                        _stopwatch.Start();
                    }
                }
            }

            // Finished and Crashed stop the stopwatch; when one follows the other, the second
            // finds it already stopped and leaves it alone.
            if (status == RunnerState.Finished || status == RunnerState.Crashed)
            {
                if (_stopwatch.IsRunning)
                {
                    lock (this)
                    {
                        if (status == RunnerState.Finished || status == RunnerState.Crashed)
                        {
                            if (_stopwatch.IsRunning)
                            {
                                _stopwatch.Stop();
                            }
                        }
                    }
                }
            }

            // Progress-only calls pass the current state just to fill the event, and leave
            // CurrentStatus as it is.
            if (!progressChanged)
            {
                this.CurrentStatus = status;
            }

            lock (_exceptions)
            {
                // Once 16 exceptions are kept, further ones are left out of the list but still
                // sent in this event.
                if (ex != null && _exceptions.Count < _exceptions.Capacity)
                {
                    _exceptions.Add(ex);
                }
            }

            // The handler runs synchronously on the calling thread, which may be a producer or
            // consumer loop, and receives a fresh progress snapshot.
            this.OnStatusChanged?.Invoke(new RunnerStatusChangedEventArgs
            {
                Status = status,
                Exception = ex,
                ProgressChanged = progressChanged,
                Progress = this.GetProgress()
            });
        }

        /// <summary>
        /// Callers pass only the deltas that changed; each counter is updated atomically, then a
        /// progress event is raised with the unchanged CurrentStatus.
        /// </summary>
        private void AddJobStatus(int created = 0, int failed = 0, int completed = 0, Exception ex = null)
        {
            Interlocked.Add(ref _createdJobs, created);
            Interlocked.Add(ref _failedJobs, failed);
            Interlocked.Add(ref _completedJobs, completed);
            this.ChangeStatus(this.CurrentStatus, ex, true);
        }
    }
}
