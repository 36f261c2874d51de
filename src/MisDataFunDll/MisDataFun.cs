using System.Data;
using System.Data.SqlClient;
using MelteTra;
using MyLog4Net;

namespace MisDataFunDll
{
    /// <summary>
    /// 工位公共功能
    /// </summary>
    public static class MisDataFun
    {
        /// <summary>
        /// 记录工位日志
        /// </summary>
        /// <param name="op">工位号</param>
        /// <param name="level">级别</param>
        /// <param name="source">来源</param>
        /// <param name="msg">内容</param>
        public static void LogRecording_OP(string op, string level, string source, string msg)
        {
            MyLogHelper.Info(op, "[" + level + "][" + source + "] " + msg);
        }

        /// <summary>
        /// 查询工位工作是否全部完成（列 result：1-完成，msg：说明）
        /// </summary>
        /// <param name="opCode">工位号</param>
        /// <param name="engineId">发动机号</param>
        /// <param name="type">类型</param>
        /// <returns>查询结果，出错为 null</returns>
        public static DataTable CheckAllFinish(string opCode, string engineId, int type)
        {
            SqlParameter[] sqlParameters = new SqlParameter[]
            {
                new SqlParameter("@工位号", opCode),
                new SqlParameter("@EngineID", engineId),
                new SqlParameter("@类型", type)
            };
            SqlOperation.ExecuteStoredProcedure("MES_工位工作完成_查询", sqlParameters, out DataTable dt, out string errorMessage);
            return dt;
        }
    }
}
