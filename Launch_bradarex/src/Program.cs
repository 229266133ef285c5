/*
 * Sets up default trace logging and visual styles, then runs the message loop until StartForm
 * closes.
 */
using System;
using System.Windows.Forms;

using MiniLaunch;
using MiniLaunch.Classes.Core;

using Launch_bradarex.Classes.GameLaunch;

namespace Launch_bradarex
{
    static class Program
    {
        /// <summary>
        /// Launch的入口
        /// </summary>
        [STAThread]
        static void Main()
        {
            TraceLog.SetDefaultTraceLog();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Classes.FormSource.StartForm());
        }
    }
}
