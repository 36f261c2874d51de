/*
 * Constructs InitServer with MesServerMisDataFun.Url_WebApi, then runs the MES_CONF form; Main
 * returns once it closes.
 */
using System;
using System.Windows.Forms;
using MES_SIGNAL_CONF;

namespace MisDataSaveDate
{
    static class Program
    {
        /// <summary>
        /// 程序入口：启动WebApi服务，打开信号配置窗口
        /// </summary>
        [STAThread]
        static void Main()
        {
            new InitServer(MesServerMisDataFun.Url_WebApi);
            Application.Run(new MES_CONF());
        }
    }
}
