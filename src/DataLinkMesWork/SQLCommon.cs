/*
 * Runs SQL Server commands through ADO.NET, for stored procedures or plain SQL text. Every public
 * overload passes its arguments to the private Execute. Execute opens a new connection for each
 * call, adds any parameters, and then either runs the command without reading results or fills a
 * DataSet with every result table. Errors are not thrown: the call returns false and puts the
 * exception message in errorMessage. The single-table overloads take the first table of that
 * DataSet.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace DataLinkMesWork
{
    /// <summary>
    /// SQL Server 数据库访问（ADO.NET）
    /// </summary>
    public static class SQLCommon
    {
        /// <summary>
        /// 执行存储过程（无结果集）
        /// </summary>
        public static bool ExecuteStoredProcedure(string name, string connectionString, ref SqlParameter[] sqlParameters, out string errorMessage)
        {
            // The caller's SqlParameter objects are added to the command itself, so OUTPUT and
            // return values can be read from the caller's array after the call.
            return Execute(name, CommandType.StoredProcedure, connectionString, sqlParameters, null, out errorMessage);
        }

        /// <summary>
        /// 执行存储过程，返回第一个结果表
        /// </summary>
        public static bool ExecuteStoredProcedure(string name, string connectionString, ref SqlParameter[] sqlParameters, out DataTable dt, out string errorMessage)
        {
            DataSet ds = new DataSet();
            bool ok = Execute(name, CommandType.StoredProcedure, connectionString, sqlParameters, ds, out errorMessage);
            // dt is null when the SQL produced no result set, and also when the call failed before
            // filling, for example on a bad connection string; ok is then false.
            dt = ds.Tables.Count > 0 ? ds.Tables[0] : null;
            return ok;
        }

        /// <summary>
        /// 执行存储过程，返回全部结果表
        /// </summary>
        public static bool ExecuteStoredProcedure(string name, string connectionString, ref SqlParameter[] sqlParameters, out DataSet ds, out string errorMessage)
        {
            ds = new DataSet();
            return Execute(name, CommandType.StoredProcedure, connectionString, sqlParameters, ds, out errorMessage);
        }

        /// <summary>
        /// 执行SQL语句，返回第一个结果表
        /// </summary>
        public static bool ExecuteSql(string sql, string connectionString, out DataTable dt, out string errorMessage)
        {
            DataSet ds = new DataSet();
            bool ok = Execute(sql, CommandType.Text, connectionString, null, ds, out errorMessage);
            dt = ds.Tables.Count > 0 ? ds.Tables[0] : null;
            return ok;
        }

        /// <summary>
        /// 执行SQL语句，返回全部结果表
        /// </summary>
        public static bool ExecuteDataset(string sql, string connectionString, out DataSet ds, out string errorMessage)
        {
            ds = new DataSet();
            return Execute(sql, CommandType.Text, connectionString, null, ds, out errorMessage);
        }

        /// <summary>
        /// 执行SQL语句（无结果集）
        /// </summary>
        public static bool ExecuteSql(string sql, string connectionString, out string errorMessage)
        {
            return Execute(sql, CommandType.Text, connectionString, null, null, out errorMessage);
        }

        /// <summary>
        /// 执行命令：ds 为空时不取结果集；OUTPUT 参数的值写回原参数对象
        /// </summary>
        private static bool Execute(string text, CommandType type, string connectionString, SqlParameter[] sqlParameters, DataSet ds, out string errorMessage)
        {
            // A successful call leaves errorMessage as an empty string rather than null.
            errorMessage = "";
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                using (SqlCommand cmd = new SqlCommand(text, conn))
                {
                    cmd.CommandType = type;
                    if (sqlParameters != null)
                        cmd.Parameters.AddRange(sqlParameters);
                    conn.Open();
                    // A null DataSet chooses ExecuteNonQuery, so any rows the command returns are
                    // discarded.
                    if (ds == null)
                        cmd.ExecuteNonQuery();
                    else
                        new SqlDataAdapter(cmd).Fill(ds);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Every exception, from opening the connection, adding parameters or an error
                // raised by the procedure, becomes false plus its message.
                errorMessage = ex.Message;
                return false;
            }
        }
    }
}
