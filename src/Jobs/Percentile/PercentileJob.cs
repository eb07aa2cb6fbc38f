/*
 * Base for percentile jobs: a batch of Guid ids plus the table and id column the consumer writes
 * to; the constructor is protected, so only subclasses fix these names.
 */
using System;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Percentile
{
    internal class PercentileJob : BaseJob<Guid>
    {
        protected PercentileJob(string tableName, string idFieldName)
        {
            this.TableName = tableName;
            this.IdFieldName = idFieldName;
        }

        public string TableName { get; }

        public string IdFieldName { get; }
    }
}
