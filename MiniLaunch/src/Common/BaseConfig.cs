/*
 * Holds fixed download hosts, file names and install paths for the launcher, plus an enum of
 * platform codes numbered 0 to 6.
 */
using System.Windows.Forms;

namespace MiniLaunch.Classes.Common
{
    public static class BaseConfig
    {
        // 配置
        public const string DownloadRoot = "http://cdn-primary.example/lq/";
        /// <summary>
        /// Same path on a second host; both roots and DownloadDir end in a slash, so plain
        /// concatenation joins them.
        /// </summary>
        public const string DownloadRoot2 = "http://cdn-secondary.example/lq/";
        public const string DownloadDir = "Windows/Client/";
        public const string VersionFileName = "version.txt";
        public const string TempFileName = "data.temp";
        public const string GameBinDir = "GameBin";
        public const string GameExe = @"BasketballGame\basketball.exe";

        public enum PlatformType
        {
            pTest = 0,
            qqgame = 1,
            qqzone = 2,
            p7k7k = 3,
            p4399 = 4,
            p360 = 5,
            Base = 6,
        }

    }


}
