/*
 * Contract for processing one job asynchronously, returning whether it succeeded.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Abstract
{
    internal interface IConsumer<in T>
    {
        public Task<bool> ConsumeAsync(T job, CancellationToken token);
    }
}
