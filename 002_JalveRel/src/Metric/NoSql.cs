/*
 * Builds metric and component names for a NoSQL call, with a layout that depends on the database
 * kind. MongoDB names carry host, database and table; Redis names carry host and database; any
 * other kind, such as Memcached, carries the host only. Within one name segment the parts are
 * joined by %2F, an encoded slash, so they stay a single path level.
 */
using System;

using JalveRel.Tool;

namespace JalveRel.Metric
{
    public class NoSql
    {
        public enum DbType : int
        {
            MongoDB = 0,
            Memcached = 1,
            Redis = 2
        }

        #region 
        private DbType dbType;
        public int Metric;
        public string Host;
        public string DbName;
        public string TableName;
        public string Operation;
        #endregion

        /// <summary>
        /// Only the kind is given here; Host, DbName, TableName and Operation are assigned
        /// afterwards.
        /// </summary>
        public NoSql(DbType t)
        {
            dbType = t;
        }

        /// <summary>
        /// Static form for callers holding loose values: Redis with host h1, database 0 and
        /// operation GET gives Redis/h1%2F0/GET, and Memcached with host m and GET gives
        /// Memcached/m/GET.
        /// </summary>
        public static string MetricName(DbType dbType, string host, string dbName, string tableName, string operation)
        {
            String _dbType = dbType.ToString();

            switch (dbType)
            {
                case DbType.MongoDB:
                    return string.Format("{0}/{1}%2F{2}%2F{3}/{4}", _dbType, host, dbName, tableName, operation);
                case DbType.Redis:
                    return string.Format("{0}/{1}%2F{2}/{3}", _dbType, host, dbName, operation);
            }

            return string.Format("{0}/{1}/{2}", _dbType, host, operation);
        }

        #region 构造组件名
        /// <summary>
        /// Reads Host, DbName, TableName and Operation, so they must be set first; the action name
        /// goes into the parent field without escaping.
        /// </summary>
        public string ComponentName(String actionName)
        {
            String _dbType = dbType.ToString();

            switch (dbType)
            {
                case DbType.MongoDB:
                    return string.Format("{{\"name\":\"{0}/{1}%2F{2}%2F{3}/{4}\",\"parent\":\"{5}\"}}", _dbType, Host, DbName, TableName, Operation, actionName);
                case DbType.Redis:
                    return string.Format("{{\"name\":\"{0}/{1}%2F{2}/{3}\",\"parent\":\"{4}\"}}", _dbType, Host, DbName, Operation, actionName);
            }

            return string.Format("{{\"name\":\"{0}/{1}/{2}\",\"parent\":\"{3}\"}}", _dbType, Host, Operation, actionName);
        }
        #endregion

        #region 构造概要指标名
        /// <summary>
        /// Returns four names from most to least specific: the exact call, all calls to that host
        /// (and database, for MongoDB), web or background, and everything.
        /// </summary>
        public string[] GeneralName(bool IsWebAction)
        {
            String _dbType = dbType.ToString();
            switch (dbType)
            {
                case DbType.MongoDB:
                    return new string[]{
                        string.Format("{{\"name\":\"{0}/{1}%2F{2}%2F{3}/{4}\"}}", _dbType, Host, DbName, TableName, Operation),
                        string.Format("{{\"name\":\"{0}/{1}%2F{2}/All\"}}", _dbType, Host, DbName),
                        string.Format("{{\"name\":\"{0}/NULL/{1}\"}}", _dbType, IsWebAction ? "AllWeb" : "AllBackgound"),
                        string.Format("{{\"name\":\"{0}/NULL/All\"}}", _dbType)
                    };
                case DbType.Redis:
                    return new string[]{
                            string.Format("{{\"name\":\"{0}/{1}%2F{2}/{3}\"}}", _dbType, Host, DbName, Operation),
                            string.Format("{{\"name\":\"{0}/{1}/All\"}}", _dbType, Host),
                            string.Format("{{\"name\":\"{0}/NULL/{1}\"}}", _dbType, IsWebAction ? "AllWeb" : "AllBackgound"),
                            string.Format("{{\"name\":\"{0}/NULL/All\"}}", _dbType)
                        };
            }

            return new string[]{
                        string.Format("{{\"name\":\"{0}/{1}/{2}\"}}", _dbType, Host, Operation),
                        string.Format("{{\"name\":\"{0}/{1}/All\"}}", _dbType, Host),
                        string.Format("{{\"name\":\"{0}/NULL/{1}\"}}", _dbType, IsWebAction ? "AllWeb" : "AllBackgound"),
                        string.Format("{{\"name\":\"{0}/NULL/All\"}}", _dbType)
                    };
        }
        #endregion
    }
}
