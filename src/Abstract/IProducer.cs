/*
 * Contract for asynchronously producing a batch of jobs, which may be null when none remain.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Abstract
{
    internal interface IProducer<T>
    {
        public Task<ICollection<T>> ProduceAsync(CancellationToken token);
    }
}
