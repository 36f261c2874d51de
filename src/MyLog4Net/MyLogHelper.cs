/*
 * Configures log4net once, in the static constructor that runs before the first Info call. It
 * sends every logger to a single file appender that writes UTF-8 lines to Log/MES.log under the
 * application base directory. MinimalLock holds the file only during each write. Info uses the
 * title as the logger name, so it fills the %logger field.
 */
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace MyLog4Net
{
    /// <summary>
    /// 日志（log4net，写入程序目录下 Log/MES.log）
    /// </summary>
    public static class MyLogHelper
    {
        static MyLogHelper()
        {
            PatternLayout layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
            FileAppender appender = new FileAppender
            {
                File = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "MES.log"),
                AppendToFile = true,
                Encoding = System.Text.Encoding.UTF8,
                LockingModel = new FileAppender.MinimalLock(),
                Layout = layout
            };
            // Without ActivateOptions the appender's file and layout settings are not applied.
            appender.ActivateOptions();
            BasicConfigurator.Configure(appender);
        }

        /// <summary>
        /// 记录信息
        /// </summary>
        /// <param name="title">标题（日志名）</param>
        /// <param name="msg">内容</param>
        public static void Info(string title, string msg)
        {
            LogManager.GetLogger(title).Info(msg);
        }
    }
}
