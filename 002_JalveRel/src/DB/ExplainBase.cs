/*
 * Runs a database's explain output for a statement and stores it on the Sql object as JSON text.
 * Subclasses implement RunExplainPlan by preparing the cloned command or its session and then
 * calling ExecuteAndParseResults. Closing the cloned connection is left to their Dispose.
 */
using System;
using System.Linq;
using System.Text;

using System.Data;
using System.Data.SqlClient;

using JalveRel.Tool;
using JalveRel.Metric;



namespace JalveRel.DB
{
    public abstract class ExplainBase : ISQLExplain, IDisposable
    {
        protected IDbConnection connection { get; set; }

        protected IDbCommand command { get; set; }

        public abstract void RunExplainPlan(Metric.Sql sql);

        /// <summary>
        /// Working on clones lets command text and session settings change on a separately opened
        /// connection without touching the caller's. Both objects must implement ICloneable, or the
        /// casts throw InvalidCastException.
        /// </summary>
        protected ExplainBase(IDbCommand idb)
        {
            command = (IDbCommand)((ICloneable)idb).Clone();
            connection = (IDbConnection)((ICloneable)(idb.Connection)).Clone();   
            command.Connection = connection;
            connection.Open();
        }


        /// <summary>
        /// Produces {"dialect":DBType,"keys":[column names],"values":[[row values]...]}, taking the
        /// column names from the first row. If no row is read, or an exception is caught and sent
        /// to Notify.Error, sql.Explain keeps its earlier value.
        /// </summary>
        protected void ExecuteAndParseResults(Sql sql)
        {
            try
            {
                using (IDataReader reader = command.ExecuteReader())
                {
                    StringBuilder sb = new StringBuilder();
                    int rows = 0;

                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);

                        if (rows == 0)
                        {
                            sb.Append("{\"dialect\":\"");
                            sb.Append(sql.DBType);
                            sb.Append("\",\"keys\":[");

                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                if (i > 0) sb.Append(",");
                                sb.Append("\"");
                                sb.Append(reader.GetName(i));
                                sb.Append("\"");
                            }
                            sb.Append("],\"values\":[");
                        }

                        if (rows > 0) sb.Append(",");
                        sb.Append("[");
                        for (int j = 0; j < reader.FieldCount; j++)
                        {
                            if (j > 0) sb.Append(",");
                            sb.Append("\"");
                            // Each value becomes text through ToString, is cut to 1024 characters,
                            // and then goes through JsonSerialize.From before it is quoted.
                            string temp = values[j].ToString();
                            sb.Append(JsonSerialize.From(temp.Length > 1024 ? temp.Substring(0, 1024) : temp));
                            sb.Append("\"");
                        }
                        sb.Append("]");

                        rows++;
                    }




                    if (sb.Length > 0)
                    {
                        sb.Append("]}");
                        sql.Explain = sb.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                Notify.Error(e.ToString());
            }
        }

        public abstract void Dispose();
    }
}
