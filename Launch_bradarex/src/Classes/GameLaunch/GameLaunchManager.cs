/*
 * Opens the login form at launch and ends the program if that form closes before login. After
 * login it closes the form and starts the game check and download. Purchase events from the game
 * open the payment page with the received content.
 */
using System.Windows.Forms;

using MiniLaunch.Classes.Common;
using MiniLaunch.Classes.Core;

using Launch_bradarex.Classes.FormSource;

namespace Launch_bradarex.Classes.GameLaunch
{
    class GameLaunchManager : BaseGameLaunchManager<GameLaunchManager>
    {
        #region 重写函数
        public override void OnStartLaunch()
        {
            CheckApplicationProcess();
            _loginForm = new ContentForm();
            _loginForm.Show();
        }
        #endregion

        #region 用户逻辑

        private ContentForm _loginForm;
        private bool _loginFinish = false;

        public void OnContentFormClosed(Form form)
        {
            if (!_loginFinish)
            {
                System.Diagnostics.Trace.WriteLine("登录页面被关闭时,停止进程");
                OnApplicationQuit();
            }
        }

        public void LoginFinish(string args)
        {
            System.Diagnostics.Trace.WriteLine("LoginFinish: " + args);
            // The flag is set before the form is closed, so OnContentFormClosed sees that login is
            // done and does not quit.
            _loginFinish = true;

            if (_loginForm != null)
            {
                _loginForm.Close();
                _loginForm = null;
            }

            CheckAndDownload(BaseConfig.PlatformType.Base, args);
        }

        protected override void OnReachBuyProp(string content)
        {
            OpenPayUrl(content);
        }
        #endregion
    }
}
