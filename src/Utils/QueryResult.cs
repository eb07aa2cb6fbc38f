/*
 * Outcome of a non-query, with a + operator to merge the outcomes of several statements.
 */
using System;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils
{
    internal class QueryResult
    {
        public static QueryResult operator +(QueryResult a, QueryResult b)
        {
            // Merged result succeeds only if both do. Rows are summed: 3 plus 5 gives 8. The
            // left-hand exception is kept when both are present.
            return new QueryResult
            {
                IsSuccess = a.IsSuccess && b.IsSuccess,
                AffectedRows = a.AffectedRows + b.AffectedRows,
                Exception = a.Exception ?? b.Exception
            };
        }
        public bool IsSuccess { get; set; }

        public int AffectedRows { get; set; }

        public Exception Exception { get; set; }
    }
}
