/*
 * Drives the launcher for one game process. StartLaunch shows the start form, hooks its message
 * handler, adds the launcher to the firewall and starts a 17 ms polling timer. The public
 * CheckAndDownload overload builds the game's arguments, and its success callback adds the game to
 * the firewall and starts it. The game answers with WM_COPYDATA messages that DefWndProc hands to
 * OnGameMsg, which creates and steers the shell form hosting the game window. Closing the start or
 * download form, or the game process ending, leads to OnApplicationQuit, which stops the timer,
 * kills the game and exits.
 */
using MiniLaunch.Classes.Core;
using MiniLaunch.Classes.FormSource;
using MiniLaunch.Classes.GameClientDownload;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace MiniLaunch.Classes.Common
{
    public abstract class BaseGameLaunchManager<T> : BaseSingleton<T> where T : new()
    {
        /// <summary>
        /// main循环用timer(可能会受消息队列循环的影响)
        /// </summary>
        private Timer _managerTimer;
        /// <summary>
        /// 游戏进程
        /// </summary>
        private Process _gameProcess;
        /// <summary>
        /// 启动窗口
        /// </summary>
        private Form _startForm;
        /// <summary>
        /// 隐藏启动窗口
        /// </summary>
        private WndProcForm _wndProcForm;
        /// <summary>
        /// 游戏的容器窗口的句柄
        /// </summary>
        private IntPtr _gameWindowHandle;
        /// <summary>
        /// 承载游戏的窗口
        /// </summary>
        private GameShellForm _gameShellForm;
        /// <summary>
        /// 付款窗口
        /// </summary>
        private Form _payForm;
        /// <summary>
        /// 平台类型
        /// </summary>
        private BaseConfig.PlatformType _platformType;
        /// <summary>
        /// 游戏启动参数
        /// </summary>
        private string _arguments;
        /// <summary>
        /// 开始游戏启动流程
        /// </summary>
        public void StartLaunch(WndProcForm startForm)
        {
            Trace.WriteLine("StartLaunch");
            // The same form serves as the start form and the message form, and its handle later
            // goes to the game in the HWND argument built by CheckAndDownload.
            _startForm = startForm;
            _startForm.Show();
            _wndProcForm = startForm;
            // Hands DefWndProc to the form; this is the path by which the game's WM_COPYDATA
            // messages reach OnGameMsg.
            _wndProcForm.SetDefWndProcAction(DefWndProc);
            SetSelfToFireWallPermit();
            // The timer starts before the subclass hook, and Update does nothing while
            // _gameProcess is still null.
            StartUpdate();
            // The base class never calls the protected CheckAndDownload overload itself, so
            // starting the download check is left to this hook or later subclass code.
            OnStartLaunch();
        }

        /// <summary>
        /// 启动流程开始时调用
        /// </summary>
        public abstract void OnStartLaunch();

        /// <summary>
        /// 启动窗口被关闭时调用
        /// </summary>
        /// <param name="form"></param>
        public virtual void OnStartFormClosed(Form form)
        {
            // Only the remembered start form ends the launcher; any other form passed in is
            // ignored.
            if (form != null && form == _startForm)
            {
                Trace.WriteLine(@"隐藏的启动窗口被意外关闭时,停止进程");
                OnApplicationQuit();
            }
        }

        /// <summary>
        /// 下载窗体被关闭
        /// </summary>
        /// <param name="form"></param>
        public virtual void OnDownloadFormClosed(Form form)
        {
            // Any close of the download form ends the whole launcher and kills the game too if it
            // is running.
            Trace.WriteLine(@"下载窗体被关闭时,停止进程");
            OnApplicationQuit();
        }

        /// <summary>
        /// 启动流程循环
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void Update(object sender, EventArgs e)
        {
            // Runs on every timer tick; once the started game has exited, the launcher quits as
            // well.
            if (_gameProcess != null && _gameProcess.HasExited)
            {
                Trace.WriteLine("游戏进程结束时,把启动进程也关闭");
                OnApplicationQuit();
            }
        }

        /// <summary>
        /// 发送WM_COPYDATA消息
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="flag"></param>
        /// <param name="msg"></param>
        protected virtual void Send_WM_COPYDATA(IntPtr hWnd, int flag, string msg)
        {
            // Packs the flag and an optional string into a COPYDATASTRUCT and sends it
            // synchronously.
            Win32.COPYDATASTRUCT cds;
            cds.dwData = flag;
            if (msg != null)
            {
                // The string is encoded with the system default code page and copied to unmanaged
                // memory with one extra zero byte, so cbData counts the terminator: "ab" gives 3
                // bytes.
                byte[] byteDataArray = Encoding.Default.GetBytes(msg);
                int length = byteDataArray.Length;
                cds.lpData = Marshal.AllocHGlobal(length + 1);
                Marshal.Copy(byteDataArray, 0, cds.lpData, length);
                Marshal.WriteByte(cds.lpData, length, 0);
                cds.cbData = length + 1;
            }
            else
            {
                // A null message sends only the flag, as CheckApplicationProcess does for 10001.
                cds.lpData = IntPtr.Zero;
                cds.cbData = 0;
            }
            // SendMessage returns only after the target window has processed the message, so the
            // buffer can be freed right after it.
            Win32.SendMessage(hWnd, Win32.WM_COPYDATA, IntPtr.Zero, ref cds);
            if (cds.lpData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(cds.lpData);
            }
        }

        /// <summary>
        /// 默认处理程序
        /// </summary>
        /// <param name="m"></param>
        protected virtual void DefWndProc(Message m)
        {
            // Only WM_COPYDATA is handled; other messages passed here are ignored.
            if (m.Msg == Win32.WM_COPYDATA)
            {
                // GetLParam copies the sender's struct into a managed one, but lpData still points
                // at sender memory that is valid only while this message is being handled.
                Win32.COPYDATASTRUCT copyDataStruct = (Win32.COPYDATASTRUCT)m.GetLParam(typeof(Win32.COPYDATASTRUCT));
                OnGameMsg(copyDataStruct);
            }
        }

        /// <summary>
        /// 游戏进程处理
        /// </summary>
        /// <param name="copyDataStruct"></param>
        protected virtual void OnGameMsg(Win32.COPYDATASTRUCT copyDataStruct)
        {
            // Dispatches on dwData, and unknown codes are ignored. Each case reads cbData bytes
            // from lpData and must finish with them before returning.
            switch (copyDataStruct.dwData)
            {
                //发送游戏容器窗口的句柄给程序
                case GameWinMsg.START_GAME:
                    {
                        //记录游戏进程窗口句柄
                        byte[] bytes = new byte[copyDataStruct.cbData];
                        // The payload is the game window handle as decimal UTF-8 text; if parsing
                        // fails, value stays 0 and the shell form is built for a zero handle.
                        Marshal.Copy(copyDataStruct.lpData, bytes, 0, bytes.Length);
                        string content = Encoding.UTF8.GetString(bytes);
                        int value;
                        int.TryParse(content, out value);
                        _gameWindowHandle = new IntPtr(value);
                        //游戏界面
                        if (_gameShellForm != null)
                        {
                            // Each 1501 replaces the shell form, so only one GameShellForm hosts
                            // the game at a time.
                            _gameShellForm.Close();
                            _gameShellForm = null;
                        }
                        _gameShellForm = new GameShellForm(_gameWindowHandle);
                        _gameShellForm.Show();
                    }
                    break;
                //游戏打开购买物品窗口
                case GameWinMsg.OPEN_QQ_BUY_PROP:
                    {
                        byte[] bytes = new byte[copyDataStruct.cbData];
                        Marshal.Copy(copyDataStruct.lpData, bytes, 0, bytes.Length);
                        string content = Encoding.UTF8.GetString(bytes);
                        // The base OnReachBuyProp is empty, so purchase handling exists only in
                        // overrides.
                        OnReachBuyProp(content);
                    }
                    break;
                //游戏设置窗口位置
                case GameWinMsg.WINDOW_START_MOVE:
                    {
                        // 3001, 3002 and 3003 share one packed-coordinate payload and go to the
                        // shell form's start-move, move and end-move handlers; all three are
                        // dropped while no shell form exists.
                        if (_gameShellForm != null)
                        {
                            byte[] bytes = new byte[copyDataStruct.cbData];
                            Marshal.Copy(copyDataStruct.lpData, bytes, 0, bytes.Length);
                            // The payload must hold at least 8 bytes: one 64-bit value with x in
                            // the low 32 bits and y in the high 32 bits. For example,
                            // 0x0000006400000032 gives x = 50 and y = 100.
                            ulong longValue = (ulong)BitConverter.ToInt64(bytes, 0);
                            // The unchecked int casts keep each half's sign, so a low half of
                            // 0xFFFFFFFF reads as x = -1.
                            int x = (int)longValue;
                            int y = (int)(longValue >> 32);
                            _gameShellForm.OnGameMsgWindowStartMove(x, y);
                        }
                    }
                    break;
                //游戏设置窗口位置
                case GameWinMsg.WINDOW_MOVE:
                    {
                        if (_gameShellForm != null)
                        {
                            byte[] bytes = new byte[copyDataStruct.cbData];
                            Marshal.Copy(copyDataStruct.lpData, bytes, 0, bytes.Length);
                            ulong longValue = (ulong)BitConverter.ToInt64(bytes, 0);
                            int x = (int)longValue;
                            int y = (int)(longValue >> 32);
                            _gameShellForm.OnGameMsgWindowMove(x, y);
                        }
                    }
                    break;
                //游戏设置窗口位置
                case GameWinMsg.WINDOW_END_MOVE:
                    {
                        if (_gameShellForm != null)
                        {
                            byte[] bytes = new byte[copyDataStruct.cbData];
                            Marshal.Copy(copyDataStruct.lpData, bytes, 0, bytes.Length);
                            ulong longValue = (ulong)BitConverter.ToInt64(bytes, 0);
                            int x = (int)longValue;
                            int y = (int)(longValue >> 32);
                            _gameShellForm.OnGameMsgWindowEndMove(x, y);
                        }
                    }
                    break;
                //游戏窗口最大化
                case GameWinMsg.WINDOW_MAXSIZE:
                    // 3004 to 3006 read no payload; they only switch the shell form's window state
                    // and are dropped while no shell form exists.
                    if (_gameShellForm != null)
                    {
                        _gameShellForm.WindowMaximized();
                    }
                    break;
                //游戏窗口最小化
                case GameWinMsg.WINDOW_MINSIZE:
                    if (_gameShellForm != null)
                    {
                        _gameShellForm.WindowMinimized();
                    }
                    break;
                //游戏窗口中化
                case GameWinMsg.WINDOW_RESIZE:
                    if (_gameShellForm != null)
                    {
                        _gameShellForm.WindowNormal();
                    }
                    break;
                //重连游戏服务器
                case GameWinMsg.APP_REOPEN:
                    // 10001 is also the code a second launcher sends to this one from
                    // CheckApplicationProcess, with no payload.
                    if (_gameShellForm != null)
                    {
                        _gameShellForm.ReOpenGame();
                    }
                    break;
            }
        }

        /// <summary>
        /// 查检并下载
        /// </summary>
        /// <param name="platformType"></param>
        /// <param name="launchArguments"></param>
        protected virtual void CheckAndDownload(BaseConfig.PlatformType platformType, string launchArguments)
        {
            _platformType = platformType;
            // Example: platform P, form handle 1234 and process id 5678 give
            // "PlATFORMTYPE=P,HWND=1234,PROCPARA=5678,INSHELL=1,<launchArguments> -popupwindow".
            _arguments = "PlATFORMTYPE=" + platformType + ",HWND=" + _wndProcForm.Handle.ToInt64() + ",PROCPARA=" + Process.GetCurrentProcess().Id + ",INSHELL=1," + launchArguments + " -popupwindow";
            // _arguments must be set before the private overload runs, because its success
            // callback and every retry read it.
            CheckAndDownload();
        }

        /// <summary>
        /// 退出程序
        /// </summary>
        protected virtual void OnApplicationQuit()
        {
            // Stopping the timer first keeps Update from firing again during shutdown;
            // Environment.Exit then ends the process even with forms still open.
            StopUpdate();
            if (_gameProcess != null && !_gameProcess.HasExited)
            {
                _gameProcess.Kill();
            }
            Environment.Exit(0);
        }

        /// <summary>
        /// 查检并下载
        /// </summary>
        void CheckAndDownload()
        {
            // The first callback adds the game to the firewall and then starts it with the stored
            // _arguments; the second passes a form to OnDownloadFormClosed, which quits.
            BaseSingleton<GameClientDownloadManager>.Instance.CheckAndDownload(() =>
            {
                SetGameToFireWallPermit();
                StartGameProcess(_arguments);
            }, form =>
            {
                OnDownloadFormClosed(form);
            });
        }

        /// <summary>
        /// 启动游戏进程
        /// </summary>
        /// <param name="arguments"></param>
        private void StartGameProcess(string arguments)
        {
            try
            {
                string gameExePath = Utility.GetGameExePath();

                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = gameExePath;
                info.Arguments = arguments;
                // UseShellExecute must be false for RedirectStandardOutput to be allowed, and the
                // game starts without a console window.
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                _gameProcess = Process.Start(info);
                // The output is read and dropped, so a full pipe never blocks the game.
                _gameProcess.BeginOutputReadLine();
            }
            catch (Exception e)
            {
                Trace.WriteLine(@"StartGameProcess error: " + e);
                string errMsg = @"游戏启动失败";
                // On failure the download cache is cleared, so Retry runs the whole check and
                // download again, while Cancel exits.
                BaseSingleton<GameClientDownloadManager>.Instance.CleanCache();
                DialogResult result = MessageBox.Show(errMsg, @"提示", MessageBoxButtons.RetryCancel);
                if (result == DialogResult.Retry)
                {
                    CheckAndDownload();
                }
                else if (result == DialogResult.Cancel)
                {
                    Environment.Exit(0);
                }
            }
        }

        /// <summary>
        /// 开始管理器循环
        /// </summary>
        private void StartUpdate()
        {
            // Stopping first keeps a second call from leaving an older timer running.
            StopUpdate();
            _managerTimer = new Timer();
            _managerTimer.Tick += Update;
            // 17 ms gives about 60 ticks per second; the Windows Forms timer ticks on the UI
            // thread, so Update waits whenever that thread is busy.
            _managerTimer.Interval = 17;
            _managerTimer.Enabled = true;
        }

        /// <summary>
        /// 停止管理器循环
        /// </summary>
        private void StopUpdate()
        {
            if (_managerTimer != null)
            {
                _managerTimer.Stop();
                _managerTimer.Dispose();
                _managerTimer = null;
            }
        }

        /// <summary>
        /// 购买道具
        /// </summary>
        /// <param name="content"></param>
        protected virtual void OnReachBuyProp(string content)
        {

        }

        /// <summary>
        /// 打开购买界面
        /// </summary>
        /// <param name="url"></param>
        protected virtual void OpenPayUrl(string url)
        {
            // Only one pay form is kept, and a new URL closes the previous one first.
            if (_payForm != null)
            {
                _payForm.Close();
                _payForm = null;
            }
            // The form opens at 562 by 494 and is owned by the game shell form.
            _payForm = OpenUrlInInternalBrowser(url, new Size(562, 494), true);
        }

        /// <summary>
        /// 内置浏览器
        /// </summary>
        /// <param name="url"></param>
        /// <param name="size"></param>
        /// <param name="bOnGameWindow"></param>
        /// <returns></returns>
        protected Form OpenUrlInInternalBrowser(string url, Size? size = null, bool bOnGameWindow = false)
        {
            CommonBrowserForm browserForm = new CommonBrowserForm(url, size, false);
            if (bOnGameWindow)
            {
                // Before the first 1501 message _gameShellForm is null, and the browser then gets
                // no owner.
                browserForm.Owner = _gameShellForm;
            }
            browserForm.Show();
            return browserForm;
        }

        /// <summary>
        /// 是否已经启动?
        /// </summary>
        /// <returns></returns>
        protected bool CheckApplicationProcess()
        {
            //wmi api没有权限读取
            try
            {
                // Another instance must match this process's name and its full executable path,
                // both case-insensitively, so same-named programs elsewhere don't count.
                Process current = Process.GetCurrentProcess();
                string comFilepath = current.MainModule.FileName;
                Process[] processes = Process.GetProcesses();
                foreach (Process process in processes)
                {
                    // Reading MainModule of another process can throw, for example when access is
                    // denied or the process has exited; such processes are logged and skipped.
                    try
                    {
                        if (process.Id != current.Id && current.ProcessName.Equals(process.ProcessName, StringComparison.OrdinalIgnoreCase))
                        {
                            string filepath = process.MainModule.FileName;
                            if (filepath.Equals(comFilepath, StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    Trace.WriteLine(@"找到已启动的游戏实例!");
                                    // Looks through the top-level windows owned by the other
                                    // instance for one whose title equals this launcher's message
                                    // form title, which StartLaunch set. The first match gets
                                    // 10001 with no payload, and returning false stops the
                                    // enumeration.
                                    Win32.WindowEnumProc callback = (hwnd, lparam) =>
                                    {
                                        Trace.WriteLine(@"hwnd: " + hwnd + @"; lparam: " + lparam.ToInt64());
                                        if (Win32.GetParent(hwnd) == IntPtr.Zero)
                                        {
                                            uint processId = 0;
                                            Win32.GetWindowThreadProcessId(hwnd, ref processId);
                                            if (processId == process.Id)
                                            {
                                                StringBuilder sb = new StringBuilder(128);
                                                Win32.GetWindowText(hwnd, sb, 128);
                                                if (sb.ToString().Equals(_wndProcForm.Text))
                                                {
                                                    Send_WM_COPYDATA(hwnd, GameWinMsg.APP_REOPEN, null);
                                                    return false;
                                                }
                                            }
                                        }
                                        return true;
                                    };
                                    Win32.EnumWindows(callback, IntPtr.Zero);
                                }
                                catch (Exception e)
                                {
                                    Trace.WriteLine(@"CheckProcess exception: " + process + "\ne: " + e);
                                }
                                finally
                                {
                                    // Whether or not a window was signalled, finding a matching
                                    // instance ends this process here, so callers only ever see
                                    // false returned.
                                    Environment.Exit(0);
                                }
                                return true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(@"CheckProcess exception: " + process + "\ne: " + e);
                    }
                }
            }
            catch (Exception e)
            {
                // An outer failure, such as reading this process's own module, is logged and
                // treated as if no other instance were found.
                Trace.WriteLine(@"CheckProcess error: " + e);
            }
            return false;
        }

        /// <summary>
        /// 设置启动进程到防火墙列表
        /// </summary>
        protected void SetSelfToFireWallPermit()
        {
            try
            {
                Process current = Process.GetCurrentProcess();
                string filepath = current.MainModule.FileName;
                // Registers this executable's path with the firewall under a fixed launcher label;
                // a failure is only logged and the launch continues.
                FireWallUtility.NetFwAddApps(@"街篮高手 Launch", filepath);
            }
            catch (Exception e)
            {
                Trace.WriteLine(@"SetFireWallPermit Exception: " + e);
            }
        }

        /// <summary>
        /// 设置游戏进程到防火墙列表
        /// </summary>
        protected void SetGameToFireWallPermit()
        {
            try
            {
                // Runs inside the download success callback, just before the game starts, and
                // likewise only logs a failure.
                string gameExePath = Utility.GetGameExePath();
                FireWallUtility.NetFwAddApps(@"街篮高手", gameExePath);
            }
            catch (Exception e)
            {
                Trace.WriteLine(@"SetFireWallPermit Exception: " + e);
            }
        }
    }
}
