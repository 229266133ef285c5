/*
 * Holds the login page address as a compile-time constant.
 */
using MiniLaunch.Classes.Common;

namespace Launch_bradarex.Classes.Common
{
    static class Config
    {
        public const string LoginUrl = "http://web.gameportal.example/games/launcher/";
    }
}
