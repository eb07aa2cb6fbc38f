/*
 * Configures the shared Guid-keyed producer to page through the device profile facets table by
 * DeviceProfileId, with the condition text [ShardKey] IS NULL and the ShardKey column, packing ids
 * into DeviceProfileFacetsJob batches.
 */
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Common;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.DeviceProfile
{
    internal class DeviceProfileFacetsProducer : GuidIdBasedJobProducer<DeviceProfileFacetsJob>
    {
        public DeviceProfileFacetsProducer(JobOptions jobOptions, ISqlExecutor executor) : base(jobOptions, executor,
            "[xdb_collection].[DeviceProfileFacets]", "DeviceProfileId", "[ShardKey] IS NULL", "ShardKey")
        {
        }
    }
}
