/*
 * Returns partition-key functions from the SQL Server collection library, one taking a Guid and
 * one taking a byte array.
 */
using Sitecore.Xdb.Collection.Data.SqlServer.Configuration;
using System;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils
{
    internal static class GeneratorFactory
    {
        /// <summary>
        /// Each call creates a new PartitionKeyGenerator and returns its generic Generate method
        /// bound as a delegate.
        /// </summary>
        public static Func<Guid, byte[]> Generator()
        {
            var generator = new PartitionKeyGenerator();
            return generator.Generate<Guid>;
        }
        public static Func<byte[], byte[]> GeneratorFromArray()
        {
            var generator = new PartitionKeyGenerator();
            return generator.Generate<byte[]>;
        }
    }
}
