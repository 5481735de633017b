using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Net;

using JalveRel.Tool;
using static JalveRel.Tool.Constant;

namespace JalveRel.Metric
{
    public class Sql : Function
    {
        #region 构造指标名
        private string operation;
        private string statement;
        private string table;

        public long EPOCH;
        public int Metric;

        public string DBType;

        public int operationPos;
        public string HostPort;
        public string DBName;

        public string Table
        {
            get { return table; }
        }

        public string Operation
        {
            get { return operation; }
        }

        public string Explain { set; get; }

        /// <summary>
        /// Start ticks are taken here, so timing begins when the object is created.
        /// </summary>
        public Sql()
        {
            EPOCH = Time.EPOCH;
            FunctionType = FunctionType.DB;
            StartTicks = Time.CurrentTicks;
        }

        //去掉sql字符里面的注释内容
        public static string RemoveComment(String statement)
        {
            StringBuilder sb = new StringBuilder(statement.Length);
            bool inLineComment = false;
            bool inMultiLineComment = false;
            bool inQuotation = false;
            bool inSpace = false;
            char quotation = '"';

            for (int i = 0; i < statement.Length; i++)
            {
                char ch = statement[i];
                if (inMultiLineComment)
                {
                    // The closing / is dropped through continue; comment text is never appended,
                    // because the append step below is skipped while either comment flag is set.
                    if (ch == '/' && statement[i - 1] == '*')
                    {
                        inMultiLineComment = false;
                        continue;
                    }
                }
                else if (inLineComment)
                {
                    if (ch == '\n')
                    {
                        inLineComment = false;
                    }
                }
                else if (inQuotation)
                {
                    if (ch == quotation && statement[i - 1] != '\\')
                    {
                        inQuotation = false;
                    }
                }
                else if (ch == '\'' || ch == '"')
                {
                    inQuotation = true;
                    quotation = ch;
                }
                else if (ch == '-')
                {
                    if (((i + 1) < statement.Length) && (statement[i + 1] == '-'))
                    {
                        inLineComment = true;
                        // Skips the second - so it is not examined again; the first one is not
                        // appended because the flag is already set.
                        i++;
                    }
                }
                else if (ch == '/')
                {
                    if (((i + 1) < statement.Length) && (statement[i + 1] == '*'))
                    {
                        inMultiLineComment = true;
                        i++;
                    }
                }

                if (!(inLineComment || inMultiLineComment))
                {
                    if (Char.IsWhiteSpace(ch))
                    {
                        if (!inSpace)
                        {
                            sb.Append(' ');
                        }

                        inSpace = true;
                    }
                    else
                    {
                        sb.Append(ch);
                        inSpace = false;
                    }
                }
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// These separators drop punctuation and brackets, so a parenthesised subquery becomes
        /// plain tokens and quoted names lose their quotes; dots stay inside tokens.
        /// </summary>
        static char[] separators = new char[] { ' ', ',', ';', '\'', '\"', '`', '(', ')', '{', '}', '[', ']' };

        /// <summary>
        /// Looks from start for the first FROM and returns the index of a SELECT directly after it,
        /// or -1; a FROM followed by anything else ends the search.
        /// </summary>
        private int SubSelect(String[] token, int start)
        {
            for (int i = start + 1; i < token.Length; i++)
            {
                if (token[i].ToUpper().Equals("FROM"))
                {
                    if (i + 1 < token.Length && token[i + 1].ToUpper().Equals("SELECT"))
                    {
                        return i + 1;
                    }
                    return -1;
                }
            }

            return -1;
        }

        /// <summary>
        /// Joins a qualified name split by spaces: the tokens db . users, or db. users, give
        /// db.users, while a single token such as db.users is used unchanged. Returns an empty
        /// string when i is past the end.
        /// </summary>
        private String GetTableFromToken(String[] token, int i)
        {
            if (i < token.Length)
            {
                String table = token[i];
                int j = i + 1;
                while (j < token.Length)
                {
                    if (token[j].Equals("."))
                    {
                        if ((j = j + 1) >= token.Length)
                        {
                            break;
                        }
                        else
                        {
                            table = table + "." + token[j++];
                        }
                    }
                    else if (table.EndsWith(".") || token[j].StartsWith("."))
                    {
                        table += token[j++];
                    }
                    else
                    {
                        break;
                    }
                }
                return table;
            }
            return System.String.Empty;
        }

        /// <summary>
        /// after must be uppercase, because only the token is uppercased for the comparison.
        /// </summary>
        private String FindTableAfter(String[] token, int start, String after)
        {
            for (int i = start + 1; i < token.Length; i++)
            {
                if (token[i].ToUpper().Equals(after))
                {
                    return GetTableFromToken(token, i + 1);
                }
            }

            return System.String.Empty;
        }

        /// <summary>
        /// Takes the token after start, first skipping one keyword equal to notEqual: INSERT INTO
        /// orders gives orders. With an empty notEqual nothing is skipped, since split tokens are
        /// never empty, so UPDATE t SET gives t.
        /// </summary>
        private String FindTableNotEqual(string[] token, int start, string notEqual)
        {
            start += 1;
            if (start < token.Length && token[start].ToUpper().Equals(notEqual))
            {
                start++;
            }
            return GetTableFromToken(token, start);
        }

        public string Statement
        {
            set
            {
                statement = RemoveComment(value);
                // For SELECT * FROM (SELECT id FROM users) x the tokens are SELECT, *, FROM,
                // SELECT, id, FROM, users, x.
                String[] token = statement.Split(Sql.separators, StringSplitOptions.RemoveEmptyEntries);

                table = string.Empty;
                for (int i = 0; i < token.Length; i++)
                {
                    switch (token[i].ToUpper())
                    {
                        case "SELECT":
                            operation = "SELECT";

                            int start = i, select;
                            // Follows FROM SELECT chains to the innermost subquery: in that
                            // example SubSelect(0) returns 3 and SubSelect(3) returns -1, so the
                            // table is looked up after index 3 and becomes users.
                            while ((select = SubSelect(token, start)) > 0)
                            {
                                start = select;
                            }
                            if ((table = FindTableAfter(token, start, "FROM")) == string.Empty)
                            {
                                // With no FROM, the token right after SELECT is used, so SELECT 1
                                // gives table 1.
                                table = FindTableNotEqual(token, start, System.String.Empty);
                            }
                            break;

                        case "DELETE":
                            operation = "DELETE";
                            table = FindTableAfter(token, i, "FROM");
                            if (string.IsNullOrEmpty(table))
                            {
                                // Covers DELETE without FROM, where the table follows the keyword
                                // directly.
                                table = GetTableFromToken(token, i + 1);
                            }
                            break;

                        case "INSERT":
                            operation = "INSERT";
                            table = FindTableNotEqual(token, i, "INTO");
                            break;
                        case "UPDATE":
                            operation = "UPDATE";
                            table = FindTableNotEqual(token, i, System.String.Empty);
                            break;
                        default:
                            break;
                    }
                    // The first keyword that yields a table wins, so in INSERT INTO t SELECT ...
                    // the table is t and the later SELECT is ignored.
                    if (!string.IsNullOrEmpty(table))
                    {
                        break;
                    }
                }
                // Anything not parsed, such as a procedure call, is reported as CALL with its
                // first token as the table, or EMPTY when there are no tokens.
                if (string.IsNullOrEmpty(table))
                {
                    operation = "CALL";
                    table = token.Length > 0 ? token[0] : "EMPTY";
                }

                // With DBType T, HostPort h1, DBName shop and UPDATE t SET ..., the name is
                // Database T/h1%2Fshop%2Ft/UPDATE.
                MetricName = string.Format("Database {0}/{1}%2F{2}%2F{3}/{4}", DBType, HostPort, DBName, table, operation);

            }

            get
            {
                if (statement.Length <= 4 * 1024)
                {
                    return statement;
                }
                else
                {
                    return statement.Substring(0, 4 * 1024);
                }

            }
        }
        #endregion

        #region 构造组件名
        public string ComponentName(String actionName)
        {
            return string.Format("{{\"name\":\"Database {0}/{1}%2F{2}%2F{3}/{4}\",\"parent\":\"{5}\"}}", DBType, HostPort, DBName, Table, Operation, actionName);
        }
        #endregion

        #region 构造概要指标名
        /// <summary>
        /// Five names from most to least specific: the exact table and operation, the database, the
        /// operation across all databases of this type, web or background, and everything.
        /// </summary>
        public string[] GeneralName(bool IsWebAction)
        {
            return new string[] {
                    string.Format("{{\"name\":\"Database {0}/{1}%2F{2}%2F{3}/{4}\"}}", DBType, HostPort, DBName, table, operation),
                    string.Format("{{\"name\":\"Database {0}/{1}%2F{2}/All\"}}", DBType, HostPort, DBName),
                    string.Format("{{\"name\":\"Database {0}/NULL/{1}\"}}", DBType, Operation),
                    string.Format("{{\"name\":\"Database {0}/NULL/{1}\"}}", DBType, IsWebAction ? "AllWeb" : "AllBackgound"),
                    string.Format("{{\"name\":\"Database {0}/NULL/All\"}}", DBType)
                };
        }
        #endregion

        #region 构造trace_obj
        /// <summary>
        /// Replaces each quoted literal's contents with one ? while keeping the quotes, and each
        /// run of digits with one ?: WHERE id=42 AND name='bob' becomes WHERE id=? AND name='?'.
        /// Digits inside names are replaced too, so t1 becomes t?, and an empty literal '' stays
        /// ''. Statement must have been set first.
        /// </summary>
        public string ObfuscateStatement
        {
            get
            {
                StringBuilder sb = new StringBuilder(statement.Length);

                bool inQuotation = false;
                bool isLiteralAdded = false;

                char quotation = '\"';

                for (int i = 0; i < statement.Length; i++)
                {
                    char ch = statement[i];

                    if (inQuotation)
                    {
                        if (ch == quotation && statement[i - 1] != '\\')
                        {
                            inQuotation = false;
                        }

                        if (inQuotation)
                        {
                            if (!isLiteralAdded)
                            {
                                sb.Append('?');
                                isLiteralAdded = true;
                            }
                        }
                        else
                        {
                            sb.Append(ch);
                            isLiteralAdded = false;
                        }
                    }
                    else if (ch == '\'' || ch == '\"')
                    {
                        inQuotation = true;
                        quotation = ch;

                        sb.Append(ch);
                        isLiteralAdded = false;
                    }
                    else if (ch >= '0' && ch <= '9')
                    {
                        if (!isLiteralAdded)
                        {
                            sb.Append('?');
                            isLiteralAdded = true;
                        }
                    }
                    else
                    {
                        sb.Append(ch);
                        isLiteralAdded = false;
                    }
                }

                return sb.ToString();
            }
        }
        #endregion
    }

    /// <summary>
    /// Error details in the shape used for exception and error metric names and JSON output.
    /// </summary>
    public class UniqueException
    {
        public String ClassName { set; get; }
        public String Message { set; get; }
        public String Stack { set; get; }

        public int HashCode { set; get; }

        public UniqueException()
        {
            //do nothing
        }

        /// <summary>
        /// Built from a plain message: ClassName is the first 128 characters with / encoded as %2F
        /// so it stays one name segment, and Message is the first 512 characters. The stack skips
        /// three frames, the constructor and its two nearest callers.
        /// </summary>
        public UniqueException(String message, bool stackEnabled)
        {
            this.ClassName = (message.Length > 128 ?
                message.Substring(0, 128) : message).Replace("/", "%2F");
            this.Message = message.Length > 512 ?
                                    message.Substring(0, 512) : message;

            this.HashCode = 0;
            if (stackEnabled)
            {
                this.Stack = JsonSerialize.From(new StackTrace(3, true));
            }
        }

        public UniqueException(Exception exception, int hashcode, string appendMsg, bool stackEnabled, bool isExternal)
        {
            this.ClassName = GetExternalName(exception, isExternal);
            // The message is cut to 512 characters before appendMsg is added, so the stored
            // message can be longer than 512.
            this.Message = (exception.Message.Length > 512 ?
                                    exception.Message.Substring(0, 512) : exception.Message) + appendMsg;

            this.HashCode = hashcode;
            if (stackEnabled)
            {
                // Uses the exception's own trace rather than the current call stack.
                this.Stack = JsonSerialize.From(new StackTrace(exception, true));
            }
        }


        /// <summary>
        /// A WebException that carries an HTTP response is named by status code and description,
        /// e.g. 404 Not Found; isExternal adds the prefix External.
        /// </summary>
        private string GetExternalName(Exception exception, bool isExternal)
        {
            string name = exception.GetType().ToString();
            if (exception is WebException)
            {
                WebException webException = exception as WebException;
                HttpWebResponse response = webException.Response as HttpWebResponse;
                if (response != null)
                {
                    name = (int)response.StatusCode + " " + response.StatusDescription;
                }
            }
            return isExternal ? "External " + name : name;
        }


        /// <summary>
        /// When overMaxTypeCount is true the type segment is the serialized ClassName; when it is
        /// false the segment is the fixed All Other Traffic bucket. The other three names count by
        /// web or background, by action and overall.
        /// </summary>
        public String[] GeneralName(String actionName, bool isWebAction, bool overMaxTypeCount)
        {
            return new string[] {
                string.Format("{{\"name\":\"Exception/Type:{0}/{1}\"}}", overMaxTypeCount ? JsonSerialize.From(this.ClassName) : "All Other Traffic", actionName),
                string.Format("{{\"name\":\"Exception/Count/{0}\"}}", isWebAction ? "AllWeb" : "AllBackgound"),
                string.Format("{{\"name\":\"Exception/Count/{0}\"}}", actionName),
                "{\"name\":\"Exception/Count/All\"}"
            };
        }

        /// <summary>
        /// Same layout under the Errors prefix, always using ClassName.
        /// </summary>
        public String[] GeneralName(String ActionName, bool IsWebAction)
        {
            return new string[] {
                    string.Format("{{\"name\":\"Errors/Type:{0}/{1}\"}}", JsonSerialize.From(ClassName), ActionName),
                    string.Format("{{\"name\":\"Errors/Count/{0}\"}}",  IsWebAction ? "AllWeb" : "AllBackgound"),
                    string.Format("{{\"name\":\"Errors/Count/{0}\"}}",  ActionName),
                    string.Format("{{\"name\":\"Errors/Count/All\"}}")
                };
        }

        /// <summary>
        /// Produces a one-element JSON array. Stack is written without quotes, so it must already
        /// be a JSON value, and the stacktrace key is left out when Stack is empty.
        /// </summary>
        public String ToJson()
        {
            StringBuilder sb = new StringBuilder(1024);
            sb.Append("[{\"message\":\"").Append(JsonSerialize.From(this.Message));
            sb.Append("\", \"class\":\"").Append(JsonSerialize.From(this.ClassName));

            if (!string.IsNullOrEmpty(this.Stack))
            {
                sb.Append("\",\"stacktrace\":").Append(this.Stack);
                sb.Append("}]");
            }
            else
            {
                sb.Append("\"}]");
            }

            return sb.ToString();
        }
    }
}
