/*
 * Shared constants: function types, database kind names, version strings and header names. The WCF
 * hooks send X_JALVEREL_DATA as a response header.
 */
namespace JalveRel.Tool
{
    public static class Constant
    {
        public enum FunctionType
        {
            /// <summary>
            /// Numbering starts at 1, so NOSQL is 2 and System is 8, and no member has the default
            /// value zero.
            /// </summary>
            DB = 1,
            NOSQL,
            MQ,
            HTTP,
            Module,
            Code,
            Component,
            System
        }

        public const string MySQL = "MySQL";

        public const string Oracle = "Oracle";

        public const string PostgreSQL = "PostgreSQL";

        public const string SQLServer = "SQLServer";

        public const string SQLite = "SQLite";

        public const string ODBC = "ODBC";

        public const string OLEDB = "OLEDB";

        public const string DB2 = "DB2";

        public const string UNKNOWN = "Unknown";

        public const string DATA_VERSION = "1.4.0";

        public const string AGENT_VERSION = "3.7.0";

        public const string USER_AGENT = "User-Agent";

        public const string USER_AGENT_JALVEREL = "X-Jalverel-Id/";

        public const string X_QUEUE_START = "X-Queue-Start";

        public const string X_JALVEREL_ID = "X-Jalverel-Id";

        public const string X_JALVEREL_DATA = "X-Jalverel-Tx-Data";
    }
}
