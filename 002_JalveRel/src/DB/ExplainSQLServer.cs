/*
 * Gets SQL Server estimated plans by switching the cloned session to SHOWPLAN_ALL, under which
 * statements are compiled and plan rows are returned instead of the statements being run. The
 * constructor first rewrites the cloned command so that parameter placeholders become literal
 * values, then turns the option on. RunExplainPlan executes that command, and Dispose turns the
 * option off before closing the connection.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using System.Data;
using System.Data.SqlClient;

using JalveRel.Tool;
using JalveRel.Metric;

namespace JalveRel.DB
{
    class ExplainSQLServer : ExplainBase , ISQLExplain, IDisposable
    {
        #region [ -- Static Fields and Methods -- ]

        private static readonly List<string> explainableOperations = new List<string>() { "SELECT", "INSERT", "UPDATE", "DELETE" };
        private static readonly List<string> quotableTypes = new List<string>()
        {
            "String",
            "StringFixedLength",
            "DateTime",
            "DateTime2",
            "Date",
            "Time",
            "AnsiString",
            "AnsiStringFixedLength",
            "Xml",
            "Guid"
        };

        private class ParameterComparer : IComparer<IDbDataParameter>
        {
            public int Compare(IDbDataParameter x, IDbDataParameter y)
            {
                return y.ParameterName.Length - x.ParameterName.Length;
            }
        }

        /// <summary>
        /// Replaces every parameter reference in CommandText with a SQL literal and empties the
        /// parameter collection, since the text no longer uses placeholders.
        /// </summary>
        private static void FixParameterizedSql(IDbCommand command)
        {
            if (command.Parameters.Count == 0)
                return;

            var parameters = new List<IDbDataParameter>();
            foreach (IDbDataParameter p in command.Parameters)
            {
                parameters.Add(p);
            }
            command.Parameters.Clear();
            parameters.Sort(new ParameterComparer());

            var names = new List<string>();
            var literals = new Dictionary<string, string>();
            foreach (var parameter in parameters)
            {
                var p = parameter;
                var type = p.DbType;

                var value = p.Value;
                // Null and DBNull become the unquoted keyword NULL. Strings and the listed date,
                // text, XML and GUID types are quoted by Strings.QuoteString, booleans become 1 or
                // 0, and anything else uses its ToString text.
                if (value == null || value is DBNull)
                {
                    value = "NULL";
                }
                else if (quotableTypes.Contains(type.ToString()) || value is string)
                {
                    value = Strings.QuoteString(value.ToString());
                }
                else if (value is bool)
                {
                    value = ((bool)value) ? 1 : 0;
                }

                // Names are matched with a leading "@", so a parameter named "id" replaces "@id".
                // When two names normalise to the same text, the first in sorted order wins.
                var paramName = p.ParameterName.Trim();
                if (!paramName.StartsWith("@"))
                {
                    paramName = "@" + paramName;
                }

                if (!literals.ContainsKey(paramName))
                {
                    names.Add(paramName);
                    literals.Add(paramName, value.ToString());
                }
            }

            var pattern = string.Join("|", names.Select(n => Regex.Escape(n)).ToArray());
            command.CommandText = Regex.Replace(command.CommandText, pattern, m => literals[m.Value]);

        }
                
        #endregion
        
        public ExplainSQLServer(IDbCommand idb)
            : base(idb) 
        {
            try
            {
                FixParameterizedSql(command);
                SetShowPlan(true);
            }
            catch
            {
                // No instance is made to be disposed, so the cloned connection is closed here.
                connection.Dispose();
                throw;
            }
        }

        private void SetShowPlan(bool on)
        {
            using (IDbCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SET SHOWPLAN_ALL " + (on ? "ON" : "OFF");
                cmd.ExecuteNonQuery();
            }
        }

        public static bool IsExplainSupported(String Operation)
        {
            return explainableOperations.Contains(Operation);
        }



        /// <summary>
        /// The statement in sql is not read here: the command text prepared in the constructor is
        /// what gets planned, and sql only receives the result.
        /// </summary>
        public override void RunExplainPlan(Sql sql)
        {
            ExecuteAndParseResults(sql);
        }

        public override void Dispose()
        {
            using (this.connection)
            {
                SetShowPlan(false);
            }
        }
    }
}
