/*
 * Decorates another ISqlExecutor with a SQL transient-fault retry policy, so each query or reader
 * call is retried as a whole when the policy judges the failure transient.
 */
using Sitecore.Framework.TransientFaultHandling;
using Sitecore.Framework.TransientFaultHandling.Sql;
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils
{
    internal class RetryebleSqlExecutor : ISqlExecutor
    {
        ISqlExecutor _executor;
        IRetryer _retryer;
        public RetryebleSqlExecutor(ISqlExecutor executor)
        {
            _executor = executor;

            // Exponential backoff starts at 1 second with a 2-second delta, is capped at 60
            // seconds between attempts, and allows 5 attempts in total.
            var options = new SqlPolicyRetryerOptions
            {
                ExponentialRetry = new ExponentialRetryOptions
                {
                    MinBackoff = TimeSpan.FromSeconds(1.0),
                    MaxBackoff = TimeSpan.FromSeconds(60.0),
                    MaxAttempts = 5,
                    DeltaBackoff = TimeSpan.FromSeconds(2.0)
                }
            };
            _retryer = new DefaultSqlPolicyRetryerFactory(options).Create();
        }

        public Task<QueryResult> ExecuteNonQueryAsync(string query, CancellationToken token)
        {
            // Each attempt calls the inner executor again, which opens a fresh connection. The
            // same token is passed to the retryer and to the inner call.
            return _retryer.ExecuteAsync(async () =>
            {
                return await _executor.ExecuteNonQueryAsync(query, token).ConfigureAwait(false);
            }, token);
        }

        public Task<DbDataReader> ExecuteReaderAsync(string text, CancellationToken token)
        {
            // A reader returned from a successful attempt is handed to the caller unchanged and
            // carries its own connection.
            return _retryer.ExecuteAsync(async () =>
            {
                return await _executor.ExecuteReaderAsync(text, token).ConfigureAwait(false);
            }, token);
        }
    }
}
