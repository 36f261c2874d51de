using System;
using System.Configuration;
using System.IO;

namespace MisDataSaveDate
{
    /// <summary>
    /// MES服务配置（读取 App.config）
    /// </summary>
    public static class MesServerMisDataFun
    {
        /// <summary>
        /// MES数据库连接字符串
        /// </summary>
        public static readonly string ConnectionString_MES = ConfigurationManager.AppSettings["ConnectionString_MES"];

        /// <summary>
        /// 信号配置表文件（相对路径按程序目录）
        /// </summary>
        public static readonly string BasicDataTableFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["BasicDataTableFile"]);

        /// <summary>
        /// WebApi服务地址
        /// </summary>
        public static readonly string Url_WebApi = ConfigurationManager.AppSettings["Url_WebApi"];

        /// <summary>
        /// 标签打印机IP
        /// </summary>
        public static readonly string Printer_IP = ConfigurationManager.AppSettings["Printer_IP"];

        /// <summary>
        /// 标签打印机端口
        /// </summary>
        public static readonly int Printer_Port = Convert.ToInt32(ConfigurationManager.AppSettings["Printer_Port"]);
    }
}
