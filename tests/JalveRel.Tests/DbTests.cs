/*
 * Tests the database instrumentation in two ways: commands on a live MariaDB run through the
 * command hook and are checked in the upload text, while connection-string parsing, type and name
 * detection, statement parsing, literal masking and parameter inlining are checked on unopened
 * connections and plain objects. Execute drives the hook as the profiler would, so a command's
 * timing, naming, slow trace and failure all land in the transaction opened through the base
 * class. The live test opens that transaction before any hooked command runs.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Reflection;
using JalveRel.DB;
using JalveRel.IO;
using JalveRel.Metric;
using MySqlConnector;
using Npgsql;
using Xunit;

namespace JalveRel.Tests
{
    /// <summary>
    /// Needs MariaDB on 127.0.0.1:3306 with database and user "jalverel" (see .ci/run).
    /// </summary>
    public class DbTests : AgentHome
    {
        const string MariaDb = "Server=127.0.0.1;Port=3306;Database=jalverel;User ID=jalverel;Password=jalverel";

        /// <summary>
        /// Runs the command between the hook's Enter and Leave, as the profiler wraps it.
        /// </summary>
        static void Execute(MySqlCommand command)
        {
            // Enter gets the hooked method name, an empty second argument and the call's arguments
            // with the command first; Leave is later called on its result, so it must not be null.
            object hook = JalveRel.Hook.DB.DbCommand.Enter("MySqlConnector.MySqlCommand::ExecuteReader", "", new object[] { command });
            Assert.NotNull(hook);
            // Leave runs exactly once, with null after all rows are read or with the thrown
            // exception; the exception is not rethrown, so the failing query in the test does not
            // end it.
            try
            {
                using (var reader = command.ExecuteReader())
                {
                    // Draining the rows keeps the timed span over the whole query, including its
                    // SLEEP calls.
                    while (reader.Read()) { }
                }
                ((JalveRel.Hook.DB.DbCommand)hook).Leave((object)null);
            }
            catch (Exception ex)
            {
                ((JalveRel.Hook.DB.DbCommand)hook).Leave(ex);
            }
        }

        [Fact]
        public void CommandsAreTimedNamedTracedWhenSlowAndExplained()
        {
            using (MySqlConnection connection = new MySqlConnection(MariaDb))
            {
                connection.Open();
                // The table must exist so that the SELECTs resolve a table name; the column-less
                // query below still fails.
                using (MySqlCommand create = new MySqlCommand("CREATE TABLE IF NOT EXISTS orders (id INT PRIMARY KEY, total INT)", connection))
                    create.ExecuteNonQuery();
                TAction action = Transaction("db");
                // Lowering the slow-SQL threshold to 300 lets the SLEEP query, which takes at
                // least 0.4 seconds, produce the sqlTraceData and explain plan asserted below.
                action.Config.action_tracer_slow_sql_threshold = 300;
                Execute(new MySqlCommand("SELECT id FROM orders WHERE total = 42", connection));
                Execute(new MySqlCommand("SELECT id, SLEEP(0.4) FROM orders WHERE id = 7 UNION SELECT 1, SLEEP(0.4)", connection));
                Execute(new MySqlCommand("SELECT missing FROM orders", connection));
                string upload = Upload(action);

                // All three SELECTs on orders share one metric named by type, host:port, database,
                // table and operation under the web action; its values begin with 3, one per
                // SELECT, the failing one included.
                Assert.Contains("{\"name\":\"Database MySQL/127.0.0.1:3306%2Fjalverel%2Forders/SELECT\",\"parent\":\"WebAction/URI/db\"},[3,", upload);
                Assert.Contains("{\"name\":\"Database MySQL/NULL/AllWeb\"}", upload);
                Assert.Contains("\"type\":\"sqlTraceData\"", upload);
                // The slow statement is stored with numbers masked, so 0.4 becomes ?.? and 7
                // becomes ?.
                Assert.Contains("SELECT id, SLEEP(?.?) FROM orders WHERE id = ?", upload);
                Assert.Contains("explainPlan", upload);
                // The plan is JSON nested inside the upload string, hence the escaped quotes
                // around dialect; select_type is a column of MySQL's EXPLAIN output, showing the
                // plan was run.
                Assert.Contains("\\\"dialect\\\":\\\"MySQL\\\"", upload);
                Assert.Contains("select_type", upload);
                // The failing command's text appears in its recorded error as written, literals
                // unmasked.
                Assert.Contains("sql =[SELECT missing FROM orders]", upload);
            }
        }

        /// <summary>
        /// Examples: tcp: is dropped and a comma gives the port (db1:1444); .\SQLEXPRESS becomes
        /// localhost with the lower-cased instance; host names are lower-cased; PostgreSQL without
        /// a port gets 5432; Oracle reads HOST and PORT from a descriptor or from host:port after
        /// @//; a DSN gives its name and Unknown.
        /// </summary>
        [Theory]
        [InlineData("SQLServer", "Data Source=tcp:db1,1444;Initial Catalog=shop", "db1:1444")]
        [InlineData("SQLServer", "Server=.\\SQLEXPRESS;Database=shop", "localhost:sqlexpress")]
        [InlineData("MySQL", "Server=My-Host;Port=3307;Database=shop", "my-host:3307")]
        [InlineData("PostgreSQL", "Host=pg1;Database=shop", "pg1:5432")]
        [InlineData("Oracle", "Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=ora1)(PORT=1522))(CONNECT_DATA=(SERVICE_NAME=orcl)))", "ora1:1522")]
        [InlineData("Oracle", "User Id=u;Password=p;Data Source=u/p@//ora2:1530/orcl", "ora2:1530")]
        [InlineData("ODBC", "Dsn=warehouse", "warehouse:Unknown")]
        public void HostAndPortFromConnectionStrings(string type, string connectionString, string hostPort)
        {
            // The type argument, not the connection class, decides the parsing, so one
            // OdbcConnection carries every dialect's string.
            Assert.Equal(hostPort, DBService.GetDBHost(type, new OdbcConnection(connectionString)));
        }

        [Fact]
        public void DatabaseTypeAndNameFromTheConnection()
        {
            // The type follows the connection class; the name comes from the Database keyword or
            // an Oracle descriptor's SERVICE_NAME, and is Unknown when neither is present.
            Assert.Equal("MySQL", DBService.GetDatabaseType(new MySqlConnection()));
            Assert.Equal("PostgreSQL", DBService.GetDatabaseType(new NpgsqlConnection()));
            Assert.Equal("SQLServer", DBService.GetDatabaseType(new SqlConnection()));
            Assert.Equal("ODBC", DBService.GetDatabaseType(new OdbcConnection()));
            Assert.Equal("shop", DBService.GetDBName(new NpgsqlConnection("Host=pg1;Database=shop")));
            Assert.Equal("orcl", DBService.GetDBName(new OdbcConnection("Data Source=(DESCRIPTION=(CONNECT_DATA=(SERVICE_NAME=orcl)))")));
            Assert.Equal("Unknown", DBService.GetDBName(new OdbcConnection("Dsn=x")));
        }

        /// <summary>
        /// A leading comment is skipped and the operation upper-cased; a nested SELECT yields the
        /// inner table t1, not the alias x; brackets are removed with the schema kept; DELETE works
        /// without FROM; exec is classed as CALL with exec as its table.
        /// </summary>
        [Theory]
        [InlineData("select * from (select a from t1) x", "SELECT", "t1")]
        [InlineData("/* c */ INSERT INTO orders (id) VALUES (1)", "INSERT", "orders")]
        [InlineData("update [dbo].[orders] set total=1", "UPDATE", "dbo.orders")]
        [InlineData("DELETE orders WHERE id = 1", "DELETE", "orders")]
        [InlineData("exec sp_who", "CALL", "exec")]
        public void OperationAndTable(string statement, string operation, string table)
        {
            Sql sql = new Sql { Statement = statement };
            Assert.Equal(operation, sql.Operation);
            Assert.Equal(table, sql.Table);
        }

        [Fact]
        public void ObfuscationAndRawParameters()
        {
            // Each quoted literal is masked inside its quotes: the doubled '' in 'x''1' splits it
            // into '?''?', a backslash-escaped quote inside double quotes stays within one
            // literal, and 42 becomes ?.
            Sql sql = new Sql { Statement = "SELECT * FROM t WHERE a='x''1' AND b=\"q\\\"r\" AND c=42" };
            Assert.Equal("SELECT * FROM t WHERE a='?''?' AND b=\"?\" AND c=?", sql.ObfuscateStatement);

            // @a is a prefix of @ab, so the expected text shows values are matched by whole
            // parameter name; strings are quoted with ' doubled and true becomes 1.
            SqlCommand command = new SqlCommand("SELECT * FROM t WHERE a=@a AND ab=@ab AND f=@f");
            command.Parameters.AddWithValue("@a", "it's");
            command.Parameters.AddWithValue("@ab", 5);
            command.Parameters.AddWithValue("@f", true);
            Assert.Equal("SELECT * FROM t WHERE a='it''s' AND ab=5 AND f=1", DBService.GetCommandText(command, ConfigItem.RecordSQL.RAW));
            // In the other recording mode the text comes back as written, placeholders intact.
            Assert.Equal(command.CommandText, DBService.GetCommandText(command, ConfigItem.RecordSQL.OBFUSCATED));
        }

        [Fact]
        public void SqlServerExplainInlinesParameters()
        {
            SqlCommand command = new SqlCommand("SELECT * FROM t WHERE a=@a AND ab=@ab AND d=@d AND n=@n");
            command.Parameters.AddWithValue("@a", "it's");
            command.Parameters.AddWithValue("@ab", 5);
            command.Parameters.AddWithValue("@d", new DateTime(2026, 1, 2));
            command.Parameters.AddWithValue("@n", DBNull.Value);
            // The private static method of ExplainSQLServer, reached by reflection, rewrites the
            // command in place: values go into CommandText and the Parameters collection is
            // emptied.
            typeof(ExplainBase).Assembly.GetType("JalveRel.DB.ExplainSQLServer").GetMethod("FixParameterizedSql", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { command });
            Assert.Equal(0, command.Parameters.Count);
            // The DateTime value is quoted; only the quote before it and the text after it are
            // checked, so the date's format is not asserted, while DBNull becomes an unquoted
            // NULL.
            Assert.StartsWith("SELECT * FROM t WHERE a='it''s' AND ab=5 AND d='", command.CommandText);
            Assert.EndsWith("' AND n=NULL", command.CommandText);
        }
    }
}
