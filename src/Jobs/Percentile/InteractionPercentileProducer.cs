/*
 * Configures the Guid-keyed producer for the interactions table by InteractionId, with the
 * condition text [Percentile] <= 0 and the Percentile column, producing InteractionPercentileJob
 * batches.
 */
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Percentile
{
    internal class InteractionPercentileProducer : Common.GuidIdBasedJobProducer<InteractionPercentileJob>
    {
        public InteractionPercentileProducer(JobOptions jobOptions, ISqlExecutor sqlExecutor) : base(jobOptions,
            sqlExecutor, "[xdb_collection].[Interactions]", "InteractionId", "[Percentile] <= 0", "Percentile")
        {
        }
    }
}
