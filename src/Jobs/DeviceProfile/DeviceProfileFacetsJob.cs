/*
 * A batch of device profile facet ids, stored as Guids, adding nothing to BaseJob beyond its two
 * constructors.
 */
using System;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Abstract;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.DeviceProfile
{
    internal class DeviceProfileFacetsJob : BaseJob<Guid>
    {
        public DeviceProfileFacetsJob() { }

        public DeviceProfileFacetsJob(int batchSize) : base(batchSize) { }
    }
}
