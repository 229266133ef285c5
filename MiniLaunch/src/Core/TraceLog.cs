/*
 * Routes Trace output to a Trace.log file in the current directory. It also installs handlers that
 * log any unhandled exception, show a message box and end the process. SetDefaultTraceLog must run
 * first: it replaces the old log, adds the file listener and then calls CatchGlobal, so every
 * handler's WriteLog reaches the file.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace MiniLaunch.Classes.Core
{
    public static class TraceLog
    {
        /// <summary>
        /// 设置代码捕捉
        /// </summary>
        public static void SetDefaultTraceLog()
        {
            try
            {
                // Deleting the old log first gives each run a fresh log instead of appending to
                // the previous one.
                if (File.Exists("Trace.log"))
                {
                    File.Delete("Trace.log");
                }

                var textlis = new TextWriterTraceListener("Trace.log");
                Trace.Listeners.Add(textlis);
                // Flushing on every write keeps log lines on disk, because the handlers call
                // Environment.Exit right after logging.
                Trace.AutoFlush = true;

                CatchGlobal();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("SetDefaultTraceLog error: " + ex);
            }
        }

        /// <summary>
        /// 设置全局异常捕捉
        /// </summary>
        private static void CatchGlobal()
        {
            try
            {
                // CatchException sends exceptions raised in Windows Forms message handling to
                // ThreadException. The mode can only be set before the first window is created;
                // otherwise this throws, and the catch below logs it.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += Application_ThreadException;
                // Covers exceptions that escape outside the Forms message loop, such as on
                // thread-pool workers.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            }
            catch (Exception ex)
            {
                string message = "";
                string strShow = "出现应用程序未处理的异常：" + DateTime.Now + "\r\n";
                if (ex != null)
                {
                    message = string.Format(strShow + "异常类型：{0}\r\n异常消息：{1}\r\n异常信息：{2}\r\n", ex.GetType().Name, ex.Message, ex.StackTrace);
                }
                else
                {
                    message = string.Format("应用程序线程错误:{0}", ex);
                }
                WriteLog(message);
                MessageBox.Show("未知错误 CatchGlobal", "错误", MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// 全局异常捕获
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            string message = "";
            string strShow = "出现应用程序未处理的异常：" + DateTime.Now + "\r\n";
            Exception ex = e.Exception;
            if (ex != null)
            {
                message = string.Format(strShow + "异常类型：{0}\r\n异常消息：{1}\r\n异常信息：{2}\r\n", ex.GetType().Name, ex.Message, ex.StackTrace);
            }
            else
            {
                message = string.Format("应用程序线程错误:{0}", e);
            }
            WriteLog(message);
            MessageBox.Show("未知错误 ThreadException", "错误", MessageBoxButtons.OK);
            // Exits with code 0 after the user closes the box, so the process ends even though the
            // exception was caught.
            Environment.Exit(0);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string message = "";
            // ExceptionObject is typed as object and need not be an Exception, hence the null
            // check.
            Exception ex = e.ExceptionObject as Exception;
            string strShow = "出现应用程序未处理的异常：" + DateTime.Now + "\r\n";
            if (ex != null)
            {
                message = string.Format(strShow + "Application UnhandledException:{0};\n\r堆栈信息:{1}", ex.Message, ex.StackTrace);
            }
            else
            {
                message = string.Format("Application UnhandledError:{0}", e);
            }
            WriteLog(message);
            MessageBox.Show("未知错误", "错误", MessageBoxButtons.OK);
            Environment.Exit(0);
        }

        /// <summary>
		/// 写Trace.Log日志
		/// </summary>
		/// <param name="str"></param>
		private static void WriteLog(string str)
        {
            // Writes through every registered Trace listener, which includes the file once
            // SetDefaultTraceLog has succeeded.
            Trace.WriteLine(str);
        }
    }
}
