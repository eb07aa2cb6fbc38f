/*
 * Configures the shared Guid-keyed consumer for the device profile facets table, passing
 * DeviceProfileId as the id column and ShardKey as the updated column; all behaviour comes from
 * the base class.
 */
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Common;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.DeviceProfile
{
    internal class DeviceProfileFacetsConsumer : GuidIdBasedJobConsumer
    {
        public DeviceProfileFacetsConsumer(JobOptions jobOptions, ISqlExecutor executor) : base(jobOptions, executor, "[xdb_collection].[DeviceProfileFacets]", "DeviceProfileId", "ShardKey") { }
    }
}
