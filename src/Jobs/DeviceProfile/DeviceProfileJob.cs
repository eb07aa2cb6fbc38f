/*
 * A batch of device profile ids, stored as Guids, adding nothing to BaseJob beyond its two
 * constructors.
 */
using System;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Abstract;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.DeviceProfile
{
    internal class DeviceProfileJob : BaseJob<Guid>
    {
        public DeviceProfileJob() { }

        public DeviceProfileJob(int batchSize) : base(batchSize) { }
    }
}
