// Stand-in for an outside library that no registry serves: computes the 32-bit FNV-1a hash of an
// id's bytes and maps it to a sample percentile above 0 and at most 1.
using System;

namespace Sitecore.Xdb.Collection.Sampling
{
    public interface IPercentileGenerator
    {
        double GetSamplePercentile(Guid id);
    }

    public class Fnv1AHashPercentileGenerator : IPercentileGenerator
    {
        private const uint OffsetBasis = 2166136261;

        private const uint Prime = 16777619;

        /// <summary>
        /// Never 0 or less: the hash plus one over 2^32 lies in (0, 1].
        /// </summary>
        public double GetSamplePercentile(Guid id)
        {
            var hash = OffsetBasis;
            foreach (var value in id.ToByteArray())
            {
                hash = unchecked((hash ^ value) * Prime);
            }

            return (hash + 1.0) / 4294967296.0;
        }
    }
}
