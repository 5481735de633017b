/*
 * Derives facts about a database connection for monitoring: a type label from the connection's
 * runtime type, the database name, a "host:port" string parsed out of the connection string, and a
 * command's SQL text with parameter values spliced in when RAW recording is requested. All members
 * are static, and the only shared state is the fixed list of quotable type names. GetDBHost
 * expects the label from GetDatabaseType, which picks the default port and the no-parse local
 * case.
 */
using System;
using System.Collections.Generic;
using System.Data;
using JalveRel.IO;
using static JalveRel.IO.ConfigItem;
using JalveRel.Tool;

namespace JalveRel.DB
{
    public class DBService
    {
        /// <summary>
        /// Names of DbType members whose values are quoted when spliced into SQL text; they are
        /// matched against DbType.ToString(), so entries must equal enum member names exactly.
        /// </summary>
        private static readonly List<string> quotableTypes = new List<string>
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
        /// 根据连接类型获取数据库名称
        /// </summary>
        /// <param name="conn"></param>
        /// <returns></returns>
        public static string GetDatabaseType(IDbConnection conn)
        {
            // The SQL client connection is matched by type; the other providers are matched by
            // substrings of the runtime type name in this order, so the first matching substring
            // wins, and ODBC and OLE DB are checked only after every name check fails.
            if (conn is System.Data.SqlClient.SqlConnection)
                return Constant.SQLServer;
            string cn = conn.GetType().Name;
            if (cn.Contains("Oracle"))
                return Constant.Oracle;
            if (cn.Contains("MySql"))
                return Constant.MySQL;
            if (cn.Contains("SQLite"))
                return Constant.SQLite;
            if (cn.Contains("Npgsql"))
                return Constant.PostgreSQL;
            if (cn.Contains("DB2"))
                return Constant.DB2;
            if (conn is System.Data.Odbc.OdbcConnection)
                return Constant.ODBC;
            if (conn is System.Data.OleDb.OleDbConnection)
                return Constant.OLEDB;
            return Constant.UNKNOWN;
        }

        /// <summary>
        /// 获取sql模板
        /// </summary>
        /// <param name="command"></param>
        /// <param name="rs"></param>
        /// <returns></returns>
        public static string GetCommandText(IDbCommand command, RecordSQL rs)
        {
            // Any mode other than RAW returns the command text with its placeholders untouched.
            if (RecordSQL.RAW == rs)
            {//显示原始的SQL语句
                String ret = command.CommandText;
                try
                {
                    var pc = command.Parameters.Count;
                    if (pc == 0)
                    {
                        return ret;
                    }
                    var parameters = new List<IDbDataParameter>();
                    foreach (IDbDataParameter p in command.Parameters)
                    {
                        parameters.Add(p);
                    }
                    parameters.Sort(new ParameterComparer());
                    foreach (IDbDataParameter p in parameters)
                    {
                        object val = p.Value;
                        // Quotable types go through Strings.QuoteString, with null staying null;
                        // booleans become 1 or 0; all other values are inserted with ToString.
                        if (quotableTypes.Contains(p.DbType.ToString()))
                        {
                            val = Strings.QuoteString(val != null ? val.ToString() : null);
                        }
                        else if (val is Boolean)
                        {
                            val = ((Boolean)val) ? 1 : 0;
                        }
                        // A name without a leading '@' gets one, so a parameter named "id"
                        // replaces "@id" in the text.
                        string name = p.ParameterName.Trim();
                        if (!name.StartsWith("@"))
                        {
                            name = "@" + name;
                        }
                        ret = ret.Replace(name, val != null ? val.ToString() : null);
                    }
                }
                catch (Exception ex)
                {
                    // On failure the error is logged and the text is returned with whatever
                    // replacements were already made.
                    Notify.Error(ex.ToString());
                }
                return ret;
            }
            else
            {
                return command.CommandText;
            }
        }

        /// <summary>
        /// 获取数据库名称
        /// </summary>
        /// <param name="conn"></param>
        /// <returns></returns>
        public static string GetDBName(IDbConnection conn)
        {
            // The connection's Database wins; when it is empty, the connection string is searched
            // for SERVICE_NAME with ')' as the delimiter, as in a parenthesized TNS descriptor,
            // and UNKNOWN is returned if that is empty too.
            String db = conn.Database;
            if (!String.IsNullOrEmpty(db))
                return db;
            //Oracle要到TNS里面分析出SERVICE_NAME
            db = Strings.GetParam(conn.ConnectionString, "SERVICE_NAME", ')');
            if (String.IsNullOrEmpty(db))
                return Constant.UNKNOWN;
            else
                return db;
        }

        /// <summary>
        /// Trims both parts and maps ".", "(local)" and "(localdb)" to localhost; the lowercase
        /// comparison works because GetDBHost lowercases the connection string first. Each part
        /// passes through JsonSerialize.From before being joined with ':'.
        /// </summary>
        private static String formatHostPort(string host, string port)
        {
            host = host.Trim();
            port = port.Trim();
            if (host.Equals(".") || host.Equals("(local)") || host.Equals("(localdb)"))
            {
                host = "localhost";
            }
            return JsonSerialize.From(host) + ":" + JsonSerialize.From(port);
        }

        /// <summary>
        /// Any label not listed, such as SQLite, ODBC or OLE DB, yields UNKNOWN, which is then used
        /// as the port.
        /// </summary>
        private static String GetDefaultPort(string dbType)
        {
            switch (dbType)
            {
                case Constant.SQLServer: return "1433";
                case Constant.MySQL: return "3306";
                case Constant.Oracle: return "1521";
                case Constant.PostgreSQL: return "5432";
                case Constant.DB2: return "5000";
                default: return Constant.UNKNOWN;
            }
        }

        /// <summary>
        /// 获取数据库连接主机名称
        /// </summary>
        /// <param name="conn"></param>
        /// <returns></returns>
        public static string GetDBHost(string dbType, IDbConnection conn)
        {
            String connstr = conn.ConnectionString;
            if (String.IsNullOrEmpty(connstr))
                return "Unknown:Unknown";

            // SQLite gets localhost with its default port without any parsing.
            String defaultPort = GetDefaultPort(dbType);
            if (dbType.Equals(Constant.SQLite))
                return "localhost:" + defaultPort;

            // Lowercasing makes key lookups case-insensitive, and every host and port returned is
            // lowercase too. The host keys below are tried in order and the first non-empty value
            // wins; with none, localhost and the default port are assumed.
            connstr = connstr.ToLower();
            //查找host
            String host = Strings.GetParam(connstr, "data source", ';');
            if (String.IsNullOrEmpty(host))
                host = Strings.GetParam(connstr, "server", ';');
            if (String.IsNullOrEmpty(host))
                host = Strings.GetParam(connstr, "dsn", ';');
            if (String.IsNullOrEmpty(host))
                host = Strings.GetParam(connstr, "host", ';');
            if (String.IsNullOrEmpty(host))
                host = Strings.GetParam(connstr, "hostname", ';');
            if (String.IsNullOrEmpty(host))
                return "localhost:" + defaultPort;
            host = host.Replace(" ", "");

            //处理RAC
            int p = host.IndexOf("description=");
            // A parenthesized descriptor is detected by "description=" past the start; host and
            // port are then read from the whole connection string with ')' as the delimiter.
            if (p > 0)
            {
                host = Strings.GetParam(connstr, "host", ')');
                if (String.IsNullOrEmpty(host))
                    return "Unknown:" + defaultPort;
                var port = Strings.GetParam(connstr, "port", ')');
                if (String.IsNullOrEmpty(port))
                    port = defaultPort;
                return formatHostPort(host, port);
            }

            //去掉security参数
            p = host.IndexOf("@");
            // Text after '@' is the address: "user/pw@//db1:1521/svc" is cut to "db1:1521/svc",
            // split at '/' into "db1:1521" and "svc", and the ':' split then gives host db1 and
            // port 1521. Without a '/' the host is reported as Unknown.
            if (p > 0)
            {
                host = host.Substring(p + 1);
                if (host.StartsWith("//"))
                    host = host.Substring(2);
                p = host.IndexOf("/");
                if (p > 0)
                {
                    String hostname = host.Substring(0, p);
                    String port = host.Substring(p + 1);
                    p = hostname.IndexOf(":");
                    if (p > 0)
                    {
                        port = hostname.Substring(p + 1);
                        hostname = hostname.Substring(0, p);
                    }
                    return formatHostPort(hostname, port);
                }
                else
                {
                    return "Unknown:" + defaultPort;
                }
            }

            String port2 = Strings.GetParam(connstr, "port", ';');
            if (String.IsNullOrEmpty(port2))
                port2 = defaultPort;
            //具名管道连接
            if (host.StartsWith("np:\\\\"))
            {
                // For "np:\\db1\pipe\query", dropping the five-character prefix leaves
                // "db1\pipe\query"; the host is db1 and everything after the first backslash is
                // used as the port part.
                host = host.Substring(5);
                p = host.IndexOf("\\");
                if (p > 0)
                {
                    String hostname = host.Substring(0, p);
                    port2 = host.Substring(p + 1);
                    return formatHostPort(hostname, port2);
                }
                else
                {
                    return "Unknown:" + defaultPort;
                }
            }

            if (host.StartsWith("tcp:"))
                host = host.Substring(4);

            // A comma separates host and port, as in "db1,1444"; failing that, a backslash
            // separates host and instance name, so "db1\sqlexpress" gives db1 with sqlexpress in
            // the port position.
            p = host.IndexOf(",");
            if (p < 0)
                p = host.IndexOf("\\");
            String hostname2;
            if (p > 0)
            {
                hostname2 = host.Substring(0, p);
                port2 = host.Substring(p + 1);
            }
            else
            {
                hostname2 = host;
            }
            p = hostname2.IndexOf("/");
            if (p > 0)
            {
                port2 = hostname2.Substring(p + 1);
                hostname2 = host.Substring(0, p);
            }

            // A "db1:5432" style pair is split last and overrides any port found earlier.
            p = hostname2.IndexOf(":");
            if (p > 0)
            {
                port2 = hostname2.Substring(p + 1);
                hostname2 = hostname2.Substring(0, p);
            }

            return formatHostPort(hostname2, port2);
        }
    }
}
