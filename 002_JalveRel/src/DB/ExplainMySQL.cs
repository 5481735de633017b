/*
 * Builds a MySQL EXPLAIN for a SELECT statement by putting the keyword into the text of the cloned
 * command. The base class then turns the result rows into JSON.
 */
using System;

using System.Data;
using System.Data.SqlClient;

using JalveRel.Tool;
using JalveRel.Metric;

namespace JalveRel.DB
{
    class ExplainMySQL : ExplainBase, ISQLExplain, IDisposable
    {
        public override void RunExplainPlan(Metric.Sql sql)
        {
            // A statement that does not contain the operation name anywhere, ignoring case, is
            // left unexplained.
            int matchIndex = sql.Statement.IndexOf(sql.Operation, StringComparison.OrdinalIgnoreCase);
            if (matchIndex == -1)
            {
                return;
            }

            // EXPLAIN goes before the operation only when nothing but blanks precede it; a
            // statement such as "WITH c AS (SELECT ...) SELECT ..." is explained whole.
            if (matchIndex == 0 || !String.IsNullOrWhiteSpace(sql.Statement.Substring(0, matchIndex)))
            {
                command.CommandText = "EXPLAIN " + sql.Statement;
            }
            else
            {
                // For "  SELECT 1", matchIndex is 2 and the text becomes "   EXPLAIN SELECT 1".
                command.CommandText = sql.Statement.Substring(0, matchIndex) + " EXPLAIN " + sql.Statement.Substring(matchIndex);
            }
            ExecuteAndParseResults(sql);
        }



        /// <summary>
        /// The check is case-sensitive, so only the exact string "SELECT" qualifies.
        /// </summary>
        public static bool IsExplainSupported(String Operation)
        {
            return "SELECT".Equals( Operation );
        }

        public ExplainMySQL(IDbCommand idb)
            : base(idb)
        {
        }

        public override void Dispose()
        {
            using (this.connection)
            {
            }
        }
    }
}
