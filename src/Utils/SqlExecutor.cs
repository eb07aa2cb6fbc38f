/*
 * Runs raw SQL text against the configured connection string. Each call opens its own connection,
 * and every command uses the configured timeout in seconds.
 */
using Sitecore.Xdb.Collection.Data.SqlServer;
using System;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using System.Data.Common;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils
{
    internal class SqlExecutor : ISqlExecutor
    {
        readonly string _connectionString;
        readonly int _timeout;
        public SqlExecutor(string connectionString, int timeout)
        {
            _connectionString = connectionString;
            _timeout = timeout;
        }
        public async Task<DbDataReader> ExecuteReaderAsync(string text, CancellationToken token)
        {
            // The connection is disposed here only when no reader comes back; otherwise
            // CloseConnection ties its lifetime to the returned reader, so the caller must dispose
            // the reader.
            var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync(token).ConfigureAwait(false);

            try
            {
                // The command is disposed when the reader is returned; the reader stays usable and
                // owned by the caller.
                using (var command = new SqlCommand
                {
                    CommandTimeout = _timeout,
                    CommandText = text,
                    CommandType = CommandType.Text,
                    Connection = connection
                })
                {
                    return await command.ExecuteReaderAsync(CommandBehavior.CloseConnection, token).ConfigureAwait(false);
                }
            }
            catch
            {
                // Disposed only when executing the command fails after the connection opened, so
                // no connection is left open without a reader to close it.
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Opens and disposes a connection per call and returns the affected-row count with
        /// IsSuccess set.
        /// </summary>
        public async Task<QueryResult> ExecuteNonQueryAsync(string query, CancellationToken token)
        {
            var result = new QueryResult();
            try
            {

                using (SqlConnection conn = new SqlConnection(_connectionString))
                {
                    // Opened synchronously, unlike the reader path, so this step blocks the
                    // calling thread and ignores the token.
                    conn.Open();
                    using (var cmd = new SqlCommand())
                    {
                        cmd.CommandTimeout = _timeout;
                        cmd.CommandText = query;
                        cmd.CommandType = CommandType.Text;
                        cmd.Connection = conn;
                        result.AffectedRows = await cmd.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                        result.IsSuccess = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is recorded on the local result and then rethrown, so callers get
                // either a successful result or the exception, never a failed result.
                result.IsSuccess = false;
                result.Exception = ex;
                throw;
            }
            return result;
        }
    }
}
