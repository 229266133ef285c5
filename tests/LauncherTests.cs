/*
 * Tests the launcher in two ways. LauncherWindowTests keeps one StartForm in this process, shared
 * by its facts through a static field, drives the login and background windows with mouse events
 * raised by reflection, and feeds the start form game messages as WM_COPYDATA carrying a
 * COPYDATASTRUCT. LauncherProcessTests starts the launcher in processes of its own, with Harness
 * steps as arguments, against test CDN servers. It judges each run by its exit code, its Trace.log
 * and netsh.log lines and the files left in its client folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Launch_bradarex.Classes.FormSource;
using MiniLaunch.Classes.Core;
using MiniLaunch.Classes.FormSource;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The launcher's windows in this process: a StartForm shown once, as Program runs it. Nothing
    /// here closes the start or login window, which would end the process.
    /// </summary>
    public class LauncherWindowTests
    {
        /// <summary>
        /// Shared by every fact in the class, so the launch runs once and later facts work with the
        /// windows it left open.
        /// </summary>
        private static StartForm _startForm;

        private static StartForm Started()
        {
            if (_startForm == null)
            {
                _startForm = new StartForm();
                _startForm.Show();
                // Loading the start form starts the launch; the wait ends once a background window
                // exists, which the login window creates in its Load.
                Ui.PumpUntil(() => Ui.Forms<BackgroundForm>().Length == 1);
            }
            return _startForm;
        }

        private static Point Centre(Form form)
        {
            return new Point(form.Left + form.Width / 2, form.Top + form.Height / 2);
        }

        [Fact]
        public void LoginWindowIsFramedByTheBackgroundAndDraggedWithIt()
        {
            Ui.Run(() =>
            {
                Started();
                ContentForm content = Ui.Forms<ContentForm>().Single();
                BackgroundForm background = Ui.Forms<BackgroundForm>().Single();
                // The background is 180 wider and 150 taller than the login page, so with centres
                // within a pixel it leaves a margin of 90 at each side and 75 above and below.
                Assert.Equal(new Size(800, 500), content.ClientSize);
                Assert.Equal(new Size(980, 650), background.ClientSize);
                Assert.Same(background, content.Owner);
                Assert.InRange(Centre(content).X - Centre(background).X, -1, 1);
                Assert.InRange(Centre(content).Y - Centre(background).Y, -1, 1);

                Point backgroundAt = background.Location;
                Point contentAt = content.Location;
                // Pressing at (10,10) and moving to (15,12) drags by (5,2); the login window,
                // owned by the background, is expected to move by the same amount.
                Mouse.Raise(background, "OnMouseDown", 10, 10);
                Mouse.Raise(background, "OnMouseMove", 15, 12);
                Mouse.Raise(background, "OnMouseUp", 15, 12);
                Assert.Equal(backgroundAt + new Size(5, 2), background.Location);
                Assert.Equal(contentAt + new Size(5, 2), content.Location);
            });
        }

        /// <summary>
        /// Delivers a game message to the start form as WM_COPYDATA arrives from the game
        /// </summary>
        private static void Send(Form startForm, int code, byte[] payload = null)
        {
            // The payload goes into unmanaged memory with one byte to spare, and the struct into a
            // block of its own, so lParam points at the layout a WM_COPYDATA sender provides.
            payload = payload ?? new byte[0];
            var data = new Win32.COPYDATASTRUCT { dwData = code, cbData = payload.Length, lpData = Marshal.AllocHGlobal(payload.Length + 1) };
            Marshal.Copy(payload, 0, data.lpData, payload.Length);
            IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(data));
            Marshal.StructureToPtr(data, lParam, false);
            Message message = Message.Create(startForm.Handle, Win32.WM_COPYDATA, IntPtr.Zero, lParam);
            // The message runs through the start form's handling within this call; both blocks are
            // freed after it returns, so the receiver must copy the payload while handling it.
            typeof(WndProcForm).GetMethod("DefWndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(startForm, new object[] { message });
            Marshal.FreeHGlobal(lParam);
            Marshal.FreeHGlobal(data.lpData);
        }

        private static byte[] Cursor(int x, int y)
        {
            // x fills the low 32 bits and y the high ones; x goes through uint first so that a
            // negative x such as -1 gives 0x00000000FFFFFFFF instead of filling the y half with
            // ones.
            return BitConverter.GetBytes((long)(uint)x | ((long)y << 32));
        }

        [Fact]
        public void GameMessagesHostAndSteerTheGameWindowAndOpenThePayment()
        {
            Ui.Run(() =>
            {
                StartForm startForm = Started();
                Send(startForm, 1501, Encoding.UTF8.GetBytes("4242"));
                GameShellForm first = Ui.Forms<GameShellForm>().Single();
                // A second 1501 with another payload replaces the shell: the first is expected to
                // be disposed, leaving only the new one open.
                Send(startForm, 1501, Encoding.UTF8.GetBytes("4343"));
                GameShellForm shell = Ui.Forms<GameShellForm>().Single();
                Assert.NotSame(first, shell);
                Assert.True(first.IsDisposed);

                Point at = shell.Location;
                // Moves are measured from the 3001 start point, not from the last move: 3002 at
                // (130,70) gives (30,20) and 3003 at (90,40) gives (-10,-10), as GameShellForm
                // adds the cursor's offset to the location it saved at the start.
                Send(startForm, 3001, Cursor(100, 50));
                Send(startForm, 3002, Cursor(130, 70));
                Assert.Equal(at + new Size(30, 20), shell.Location);
                Send(startForm, 3003, Cursor(90, 40));
                Assert.Equal(at + new Size(-10, -10), shell.Location);

                // The window manager carries the states out. Mono reads a borderless window's
                // maximised state back as Normal, so its size tells, and then takes Normal for done.
                Send(startForm, 3004);
                Ui.PumpUntil(() => shell.Size == Screen.PrimaryScreen.Bounds.Size);
                Send(startForm, 3005);
                Ui.PumpUntil(() => shell.WindowState == FormWindowState.Minimized);
                Send(startForm, 3006);
                Ui.PumpUntil(() => shell.WindowState == FormWindowState.Normal);
                // Minimised again so that 10001 has something to restore; it is expected to return
                // the shell to Normal, as ReOpenGame does.
                Send(startForm, 3005);
                Ui.PumpUntil(() => shell.WindowState == FormWindowState.Minimized);
                Send(startForm, 10001);
                Ui.PumpUntil(() => shell.WindowState == FormWindowState.Normal);

                // 2001 carries the payment address; the page opens at 562 by 494 and is owned by
                // the shell, and a second 2001 replaces it with a new window.
                Send(startForm, 2001, Encoding.UTF8.GetBytes("http://pay.example/order?id=1"));
                CommonBrowserForm pay = Ui.Forms<CommonBrowserForm>().Single();
                Assert.Equal(new Size(562, 494), pay.ClientSize);
                Assert.Same(shell, pay.Owner);
                Send(startForm, 2001, Encoding.UTF8.GetBytes("http://pay.example/order?id=2"));
                Assert.NotSame(pay, Ui.Forms<CommonBrowserForm>().Single());
            });
        }
    }

    /// <summary>
    /// The launcher in processes of its own: the program itself, or the harness playing the login
    /// page and the user, against the CDN stand-in.
    /// </summary>
    public class LauncherProcessTests
    {
        /// <summary>
        /// Harness splits a step at its first colon only, so everything after "login:" reaches
        /// LoginFinish unchanged.
        /// </summary>
        private const string Login = "login:uid=1&token=abc";

        [Fact]
        public void SecondLauncherHandsOverToTheFirstAndEnds()
        {
            using (var cdn = new Cdn())
            using (var first = LauncherProcess.Program(cdn.Port))
            {
                // The second launcher starts only once the first has logged StartLaunch and
                // written its firewall rule.
                Ui.PumpUntil(() => first.Read("Trace.log").Contains("StartLaunch") && first.Read("netsh.log") != "");
                Thread.Sleep(1000);
                using (var second = LauncherProcess.Program(cdn.Port))
                {
                    Assert.Equal(0, second.Exit());
                    Assert.Contains("找到已启动的游戏实例", second.Read("Trace.log"));
                }
                Assert.False(first.Process.HasExited);
                Assert.StartsWith("advfirewall firewall add rule name=街篮高手 Launch dir=in action=allow program=", first.Read("netsh.log"));
            }
        }

        [Fact]
        public void ClosingTheLoginWindowBeforeLoginEndsTheLauncher()
        {
            using (var cdn = new Cdn())
            using (var launcher = new LauncherProcess(null, cdn.Port, "close-login"))
            {
                // Closing the login window before any login ends the launcher with 0, and no
                // version check is made.
                Assert.Equal(0, launcher.Exit());
                Assert.Contains("登录页面被关闭时", launcher.Read("Trace.log"));
                Assert.DoesNotContain("versionUrl", launcher.Read("Trace.log"));
            }
        }

        [Fact]
        public void LoginDownloadsTheClientStartsTheGameAndEndsWithIt()
        {
            // The zip is cut after half and resumed with 206
            byte[] zip = RawCdn.Zip();
            // For a zip of 1001 bytes, half is 500: the 200 reply stops after 500 bytes and the
            // 206 reply carries the other 501, from which the download has to resume.
            int half = zip.Length / 2;
            int port = RawCdn.Serve(RawCdn.Version("1.0.0"), RawCdn.Reply("200 OK", zip, half),
                RawCdn.Reply("206 Partial Content", zip.Skip(half).ToArray()), RawCdn.Version("1.0.0"));
            string home;
            using (var launcher = new LauncherProcess(null, port, Login, "login-closed"))
            {
                Assert.Equal(0, launcher.Exit());
                home = launcher.Home;
                string trace = launcher.Read("Trace.log");
                Assert.Contains("LoginFinish: uid=1&token=abc", trace);
                Assert.Contains("harness: login-closed", trace);
                Assert.Contains("downloadUrl: http://cdn-main.example/lq/Windows/Client/1.0.0.zip", trace);
                Assert.Contains("游戏进程结束时", trace);
                Assert.Equal("1.0.0", File.ReadAllText(launcher.Client("version.txt")));
                string arguments = File.ReadAllText(launcher.Client("GameBin/BasketballGame/args.txt"));
                // The game gets the platform fields, the HWND as a positive decimal, this
                // launcher's process id as PROCPARA and the login arguments, then -popupwindow.
                Assert.Matches(new Regex("^PlATFORMTYPE=Base,HWND=[1-9][0-9]*,PROCPARA=" + launcher.Process.Id + ",INSHELL=1,uid=1&token=abc -popupwindow$"), arguments);
                Assert.EndsWith("name=街篮高手 dir=in action=allow program=" + home + "\\CYTELOR\\GameBin\\BasketballGame\\basketball.exe enable=yes\n", launcher.Read("netsh.log"));
            }

            // args.txt is removed so that its reappearance proves the game started again; with the
            // same home and version, no download is expected.
            File.Delete(Path.Combine(home, "CYTELOR/GameBin/BasketballGame/args.txt"));
            using (var again = new LauncherProcess(home, port, Login))
            {
                Assert.Equal(0, again.Exit());
                Assert.DoesNotContain("downloadUrl", again.Read("Trace.log"));
                Assert.True(File.Exists(again.Client("GameBin/BasketballGame/args.txt")));
            }
        }

        [Fact]
        public void FailingCdnSwitchesToTheOtherAndThenAsksToRetry()
        {
            // The main CDN resets the zip's connection after half of it
            byte[] zip = RawCdn.Zip();
            // The main CDN's zip reply is cut at half with the connection reset, after which the
            // launcher is expected to get the version and the whole zip from the backup.
            int port = RawCdn.Serve(RawCdn.Version("2.0.0"), RawCdn.Reply("200 OK", zip, zip.Length / 2, true), RawCdn.Version("2.0.0"), RawCdn.Reply("200 OK", zip));
            using (var launcher = new LauncherProcess(null, port, Login))
            {
                Assert.Equal(0, launcher.Exit());
                Assert.Contains("downloadUrl: http://cdn-backup.example/lq/Windows/Client/2.0.0.zip", launcher.Read("Trace.log"));
                Assert.True(File.Exists(launcher.Client("GameBin/BasketballGame/args.txt")));
            }

            using (var cdn = new Cdn())
            using (var launcher = new LauncherProcess(null, cdn.Port, Login, "answer:Retry", "answer:Cancel"))
            {
                Assert.Equal(0, launcher.Exit());
                string trace = launcher.Read("Trace.log");
                // Four version requests are expected across the first attempt and the one retry,
                // before Cancel ends the launcher with no game installed.
                Assert.Equal(4, Regex.Matches(trace, "versionUrl: ").Count);
                Assert.Contains("harness: answer:Cancel", trace);
                Assert.False(File.Exists(launcher.Client("GameBin/BasketballGame/basketball.exe")));
            }
        }

        [Fact]
        public void ClosingTheProgressWindowDuringTheDownloadEndsTheLauncher()
        {
            // After the main CDN fails, the other answers the version and holds the download open:
            // the window closes while it runs, and not as a request starts or ends, when Mono's
            // exit can hang
            int port = RawCdn.Serve(RawCdn.Reply("404 Not Found", new byte[0]), RawCdn.Version("1.0.0"), socket => Thread.Sleep(Timeout.Infinite));
            using (var launcher = new LauncherProcess(null, port, Login, "close-progress"))
            {
                Assert.Equal(0, launcher.Exit());
                Assert.Contains("下载窗体被关闭时", launcher.Read("Trace.log"));
                Assert.Contains("downloadUrl: http://cdn-backup.example/lq/Windows/Client/1.0.0.zip", launcher.Read("Trace.log"));
            }
        }

        [Fact]
        public void GameThatFailsToStartClearsTheCacheAndOffersRetry()
        {
            using (var cdn = new Cdn())
            {
                // The published client has other.exe but no basketball.exe, so starting the game
                // fails; the launcher is expected to delete version.txt and GameBin before
                // offering a retry, which Cancel declines.
                cdn.Client("cdn-main.example", "1.0.0", "other.exe");
                using (var launcher = new LauncherProcess(null, cdn.Port, Login, "answer:Cancel"))
                {
                    Assert.Equal(0, launcher.Exit());
                    Assert.Contains("StartGameProcess error", launcher.Read("Trace.log"));
                    Assert.Contains("harness: answer:Cancel", launcher.Read("Trace.log"));
                    Assert.False(File.Exists(launcher.Client("version.txt")));
                    Assert.False(Directory.Exists(launcher.Client("GameBin")));
                }
            }
        }

        [Fact]
        public void UnhandledExceptionIsLoggedShownAndEndsTheLauncher()
        {
            // The login window's painting throws once; the exception is expected in the log and in
            // a message box whose OK ends the launcher with 0.
            using (var cdn = new Cdn())
            using (var launcher = new LauncherProcess(null, cdn.Port, "throw", "answer:OK"))
            {
                Assert.Equal(0, launcher.Exit());
                string trace = launcher.Read("Trace.log");
                Assert.Contains("出现应用程序未处理的异常", trace);
                Assert.Contains("harness throw", trace);
                Assert.Contains("harness: answer:OK", trace);
            }
        }
    }
}
