// Stand-in for an outside library that no registry serves: retries a call on transient SQL
// failures, waiting MinBackoff first and growing by DeltaBackoff exponentially up to MaxBackoff,
// MaxAttempts attempts in all.
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sitecore.Framework.TransientFaultHandling
{
    public interface IRetryer
    {
        Task<T> ExecuteAsync<T>(Func<Task<T>> action, CancellationToken token);
    }

    public class ExponentialRetryOptions
    {
        public TimeSpan MinBackoff { get; set; }

        public TimeSpan MaxBackoff { get; set; }

        public TimeSpan DeltaBackoff { get; set; }

        public int MaxAttempts { get; set; }
    }
}

namespace Sitecore.Framework.TransientFaultHandling.Sql
{
    public class SqlPolicyRetryerOptions
    {
        public ExponentialRetryOptions ExponentialRetry { get; set; }
    }

    public class DefaultSqlPolicyRetryerFactory
    {
        private readonly SqlPolicyRetryerOptions _options;

        public DefaultSqlPolicyRetryerFactory(SqlPolicyRetryerOptions options)
        {
            _options = options;
        }

        public IRetryer Create()
        {
            return new SqlPolicyRetryer(_options.ExponentialRetry);
        }
    }

    internal class SqlPolicyRetryer : IRetryer
    {
        /// <summary>
        /// Timeout (-2), deadlock victim (1205), and lost or refused connections: SqlClient gives 0
        /// for a refused one here and 0 or 203 for one lost in the handshake; 64, 233, 10053,
        /// 10054 and 10061 are the socket errors that it reports on Windows.
        /// </summary>
        private static readonly int[] TransientNumbers = { -2, 0, 64, 203, 233, 1205, 10053, 10054, 10061 };

        private readonly ExponentialRetryOptions _options;

        public SqlPolicyRetryer(ExponentialRetryOptions options)
        {
            _options = options;
        }

        public async Task<T> ExecuteAsync<T>(Func<Task<T>> action, CancellationToken token)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return await action().ConfigureAwait(false);
                }
                catch (SqlException ex) when (attempt < _options.MaxAttempts && TransientNumbers.Contains(ex.Number))
                {
                    await Task.Delay(this.Backoff(attempt), token).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// MinBackoff + (2^(attempt-1) - 1) * DeltaBackoff, at most MaxBackoff: 1, 3, 7, 15 s for
        /// the tool's options.
        /// </summary>
        private TimeSpan Backoff(int attempt)
        {
            var wait = _options.MinBackoff + ((1 << (attempt - 1)) - 1) * _options.DeltaBackoff;
            return wait < _options.MaxBackoff ? wait : _options.MaxBackoff;
        }
    }
}
