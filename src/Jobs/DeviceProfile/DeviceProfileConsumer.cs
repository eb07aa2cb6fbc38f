/*
 * Configures the shared Guid-keyed consumer for the device profiles table, passing DeviceProfileId
 * as the id column and ShardKey as the updated column; all behaviour comes from the base class.
 */
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Common;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.DeviceProfile
{
    internal class DeviceProfileConsumer : GuidIdBasedJobConsumer
    {
        public DeviceProfileConsumer(JobOptions jobOptions, ISqlExecutor executor) : base(jobOptions, executor, "[xdb_collection].[DeviceProfiles]", "DeviceProfileId", "ShardKey") { }
    }
}
