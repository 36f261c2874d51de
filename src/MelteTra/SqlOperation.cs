/*
 * Static wrappers run stored procedures, plain SQL text and bulk inserts against the single
 * database named by MesServerMisDataFun.ConnectionString_MES, so callers never handle a connection
 * string. Each procedure and SQL overload forwards to SQLCommon and hands back its success flag,
 * with error text in an out parameter. The bulk insert uses SqlBulkCopy directly and turns any
 * exception into ErrMsg. No state is kept between calls.
 */
using System;
using System.Data;
using DataLinkMesWork;
using System.Data.SqlClient;
using MisDataSaveDate;

namespace MelteTra
{
    /// <summary>
    /// 通用数据库操作（增删改查）
    /// </summary>
    public  class SqlOperation
    {
        #region 执行存储过程

        /// <summary>
        /// 执行存储过程
        /// </summary>
        /// <param name="name">存储过程名</param>
        /// <param name="sqlParameters">存储过程参数</param>
        /// <param name="errorMessage">错误提示</param>
        /// <returns>是否执行成功</returns>
        public static bool ExecuteStoredProcedure(string name,
            SqlParameter[] sqlParameters,
            out string errorMessage)
        {
            // sqlParameters is passed by value into this method, so only changes made to the
            // SqlParameter objects reach the caller, such as output values. OnlineCheckData relies
            // on this when it reads @Id_tagCF from the same array after the call. An array that
            // SQLCommon put in place of the original would not reach the caller.
            return SQLCommon.ExecuteStoredProcedure(name, MesServerMisDataFun.ConnectionString_MES, ref sqlParameters, out errorMessage);
        }

        /// <summary>
        /// 执行存储过程
        /// </summary>
        /// <param name="name">存储过程名</param>
        /// <param name="sqlParameters">存储过程参数</param>
        /// <param name="dt">查询结果</param>
        /// <param name="errorMessage">错误提示</param>
        /// <returns>是否执行成功</returns>
        public static bool ExecuteStoredProcedure(string name,
            SqlParameter[] sqlParameters,
            out DataTable dt,
            out string errorMessage)
        {
            // Same as the overload above, but the procedure's result set is also returned in dt.
            return SQLCommon.ExecuteStoredProcedure(name, MesServerMisDataFun.ConnectionString_MES, ref sqlParameters, out dt, out errorMessage);
        }

        /// <summary>
        /// 执行存储过程
        /// </summary>
        /// <param name="name">存储过程名</param>
        /// <param name="sqlParameters">存储过程参数</param>
        /// <param name="ds">查询结果</param>
        /// <param name="errorMessage">错误提示</param>
        /// <returns>是否执行成功</returns>
        public static bool ExecuteStoredProcedure(string name,
            SqlParameter[] sqlParameters,
            out DataSet ds,
            out string errorMessage)
        {
            // Use this overload when the procedure returns more than one result set; each one
            // arrives as a table in ds.
            return SQLCommon.ExecuteStoredProcedure(name, MesServerMisDataFun.ConnectionString_MES, ref sqlParameters, out ds, out errorMessage);
        }

        #endregion 

        #region 执行SQL语句

        /// <summary>
        /// 执行SQL语句
        /// </summary>
        /// <param name="sql">SQL</param>
        /// <param name="dt">查询结果</param>
        /// <param name="errorMessage">错误提示</param>
        /// <returns>是否执行成功</returns>
        public static bool ExecuteSql(string sql,out DataTable dt, out string errorMessage)
        {

            // The SQL text is sent as given, with no parameter list. Any values must already be
            // part of the string.
            return SQLCommon.ExecuteSql(sql, MesServerMisDataFun.ConnectionString_MES, out dt, out errorMessage);
        }


        /// <summary>
        /// 执行SQL语句
        /// </summary>
        /// <param name="sql">SQL</param>
        /// <param name="ds">查询结果</param>
        /// <param name="errorMessage">错误提示</param>
        /// <returns>是否执行成功</returns>
        public static bool ExecuteSql(string sql, out DataSet ds, out string errorMessage)
        {
            // Unlike the other two ExecuteSql overloads, this one calls SQLCommon.ExecuteDataset
            // to fill a DataSet.
            return SQLCommon.ExecuteDataset(sql, MesServerMisDataFun.ConnectionString_MES, out ds, out errorMessage);
        }

        /// <summary>
        /// 执行SQL语句
        /// </summary>
        /// <param name="sql">SQL</param>
        /// <param name="errorMessage">错误提示</param>
        /// <returns>是否执行成功</returns>
        public static bool ExecuteSql(string sql, out string errorMessage)
        {
            // Use this for statements that return no rows; the caller gets only success and the
            // error text.
            return SQLCommon.ExecuteSql(sql, MesServerMisDataFun.ConnectionString_MES, out errorMessage);
        }
        #endregion

        #region 批量添加数据
        /// <summary>
        /// 批量添加数据
        /// </summary>
        /// <param name="dt">按照表列名产生的Datatable</param>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public static bool SqlbulkcopyInsert(DataTable dt, out string ErrMsg)
        {
            // bResult becomes true only after WriteToServer returns without throwing.
            bool bResult = false;
            ErrMsg = "";
            try
            {
                // UseInternalTransaction wraps each batch in its own transaction. With BatchSize
                // left at its default of 0, the whole table is one batch, so a failure rolls back
                // every row of this write.
                SqlBulkCopy bulkCopy = new SqlBulkCopy(MesServerMisDataFun.ConnectionString_MES, SqlBulkCopyOptions.UseInternalTransaction);
                // Precondition: the DataTable's TableName must equal the destination table's name.
                bulkCopy.DestinationTableName = dt.TableName;//要插入的表的表名

                // Columns are mapped by name, not position, so the DataTable may hold a subset of
                // the destination columns in any order. For example, a table with columns B then A
                // maps B→B and A→A. Each name must exist in the destination table.
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    string colName = dt.Columns[i].ColumnName.ToString();
                    bulkCopy.ColumnMappings.Add(colName, colName);
                }

                bulkCopy.WriteToServer(dt);

                 bResult = true;
            }
            catch (Exception ex)
            {
                // The exception is not rethrown; the caller sees false and reads the message from
                // ErrMsg.
                ErrMsg = ex.Message;

            }

            return bResult;
        }
        #endregion

    }
}
