/*
 * Runner defaults: one producer loop, five consumer loops, producers pausing while more than 50
 * jobs are queued, and a TimeOut of 30.
 */
namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner
{
    internal class RunnerSettings
    {
        internal int TimeOut { get; set; } = 30;

        internal int ProducerThreadCount { get; set; } = 1;

        internal int ConsumerThreadCount { get; set; } = 5;

        internal int MaxQueueLength { get; set; } = 50;
    }
}
