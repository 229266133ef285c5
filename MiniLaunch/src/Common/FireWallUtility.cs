/*
 * Lets a program through the Windows firewall: netsh adds an inbound allow rule for its path.
 */
using System.Diagnostics;

namespace MiniLaunch.Classes.Common
{
    public static class FireWallUtility
    {
        /// <summary>
        /// 添加程序到防火墙例外列表
        /// </summary>
        /// <param name="name">规则名</param>
        /// <param name="path">程序路径</param>
        public static void NetFwAddApps(string name, string path)
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = "netsh";
            info.Arguments = "advfirewall firewall add rule name=\"" + name + "\" dir=in action=allow program=\"" + path + "\" enable=yes";
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
            }
        }
    }
}
