/*
 * Configures the Guid-keyed producer for the contacts table by ContactId, with the condition text
 * [Percentile] <= 0 and the Percentile column, producing ContactPercentileJob batches.
 */
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Percentile
{
    internal class ContactPercentileProducer : Common.GuidIdBasedJobProducer<ContactPercentileJob>
    {
        public ContactPercentileProducer(JobOptions jobOptions, ISqlExecutor sqlExecutor) : base(jobOptions,
            sqlExecutor, "[xdb_collection].[Contacts]", "ContactId", "[Percentile] <= 0", "Percentile")
        {
        }
    }
}
