/*
 * Per-job settings: write batch size (default 500), read batch size (default 2000), starting Guid
 * and shard connection string.
 */
using System;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner
{
    internal class JobOptions
    {
        public int BatchSize { get; set; } = 500;
        public int ReadBatchSize { get; set; } = 2000;
        public Guid StartId { get; set; } = Guid.Empty;
        public string ConnectionString { get; set; }
    }
}
