/*
 * Configures the shared Guid-keyed producer to page through the device profiles table by
 * DeviceProfileId, with the condition text [ShardKey] IS NULL and the ShardKey column, packing ids
 * into DeviceProfileJob batches.
 */
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Common;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.DeviceProfile
{
    internal class DeviceProfileProducer : GuidIdBasedJobProducer<DeviceProfileJob>
    {
        public DeviceProfileProducer(JobOptions jobOptions, ISqlExecutor sqlExecutor) : base(jobOptions, sqlExecutor,
            "[xdb_collection].[DeviceProfiles]", "DeviceProfileId", "[ShardKey] IS NULL", "ShardKey")
        {
        }
    }
}
