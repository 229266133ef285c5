/*
 * Window-message constants: one message id above WM_USER, the range Windows leaves to
 * applications, and int action codes for game start, purchase, window moves and sizing, and
 * reopening.
 */
namespace MiniLaunch.Classes.Common
{
    public static class GameWinMsg
    {
        public const uint CUSTOM_MSG = 0x0500;
        public const int START_GAME = 1501;
        public const int OPEN_QQ_BUY_PROP = 2001;
        public const int WINDOW_START_MOVE = 3001;
        public const int WINDOW_MOVE = 3002;
        public const int WINDOW_END_MOVE = 3003;
        public const int WINDOW_MAXSIZE = 3004;
        public const int WINDOW_MINSIZE = 3005;
        public const int WINDOW_RESIZE = 3006;

        /// <summary>
        /// 程序重新打开
        /// </summary>
        public const int APP_REOPEN = 10001;
    }
}
