/*
 * Runs SQL text asynchronously, returning a reader for queries or, for updates, a QueryResult
 * whose IsSuccess the consumers check.
 */
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils
{
   internal interface ISqlExecutor
    {
        Task<DbDataReader> ExecuteReaderAsync(string text, CancellationToken token);
        Task<QueryResult> ExecuteNonQueryAsync(string query, CancellationToken token);
    }
}
