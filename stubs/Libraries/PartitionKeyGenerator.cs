// Stand-in for an outside library that no registry serves: computes a partition key as the
// SHA-256 hash of a value's bytes, so the same value always gives the same key and the first
// byte, which callers keep as the shard key, spreads over all 256 values.
using System;
using System.Security.Cryptography;

namespace Sitecore.Xdb.Collection.Data.SqlServer.Configuration
{
    public class PartitionKeyGenerator
    {
        /// <summary>
        /// Hashes a Guid's 16 bytes or a byte array as it is; other types are not supported.
        /// </summary>
        public byte[] Generate<T>(T value)
        {
            byte[] bytes = value switch
            {
                Guid guid => guid.ToByteArray(),
                byte[] array => array,
                _ => throw new NotSupportedException($"No partition key can be generated from {typeof(T).Name}.")
            };
            return SHA256.HashData(bytes);
        }
    }
}
