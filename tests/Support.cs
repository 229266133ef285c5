using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MiniLaunch.Classes.Core.ZipHelper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One UI thread for every form and timer the tests make, as the launcher has one.
    /// </summary>
    public static class Ui
    {
        private static readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();

        static Ui()
        {
            var thread = new Thread(() =>
            {
                // Under Mono a timer started on a thread with no message queue never ticks, and only
                // the first thread to use Windows Forms gets one by itself: DoEvents gives this one.
                Application.DoEvents();
                foreach (Action action in _work.GetConsumingEnumerable())
                {
                    action();
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action action)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                _work.Add(() =>
                {
                    try { action(); }
                    catch (Exception e) { error = e; }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        /// <summary>
        /// Runs the message loop until the condition holds
        /// </summary>
        public static void PumpUntil(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        public static T[] Forms<T>()
        {
            return Application.OpenForms.OfType<T>().ToArray();
        }

        public static Bitmap Solid(int width, int height, Color color)
        {
            var bitmap = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(color);
            }
            return bitmap;
        }
    }

    public static class Files
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));

        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "minilaunch-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A game client zip, BasketballGame/basketball.exe being the game stand-in
        /// </summary>
        public static void GameZip(string zipPath, string gameFile = "basketball.exe")
        {
            string folder = Path.Combine(NewFolder(), "BasketballGame");
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(Bin, "basketball.exe"), Path.Combine(folder, gameFile));
            Assert.True(ZipHelper.Zip(folder, zipPath));
        }
    }

    /// <summary>
    /// The CDN stand-in of stubs/cdn serving a folder of its own
    /// </summary>
    public sealed class Cdn : IDisposable
    {
        public readonly string Root = Files.NewFolder();
        public readonly int Port;
        private readonly Process _process;

        public Cdn()
        {
            var info = new ProcessStartInfo("python3", "\"" + Path.Combine(Files.Stubs, "cdn/cdn.py") + "\" 0 \"" + Root + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            _process = Process.Start(info);
            _process.ErrorDataReceived += (sender, e) => { };
            _process.BeginErrorReadLine();
            Port = int.Parse(_process.StandardOutput.ReadLine());
        }

        /// <summary>
        /// Lays version.txt and version.zip (the game client) on one of the CDN hosts
        /// </summary>
        public string Client(string host, string version, string gameFile = "basketball.exe")
        {
            string folder = Path.Combine(Root, host, "lq/Windows/Client");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "version.txt"), version);
            Files.GameZip(Path.Combine(folder, version + ".zip"), gameFile);
            return folder;
        }

        public void Dispose()
        {
            _process.Kill();
        }
    }

    /// <summary>
    /// A CDN of the test's own, reached as the proxy: the n-th connection it takes gets the n-th reply
    /// </summary>
    public static class RawCdn
    {
        public static int Serve(params Action<Socket>[] replies)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                foreach (Action<Socket> reply in replies)
                {
                    Socket socket = listener.AcceptSocket();
                    var reader = new StreamReader(new NetworkStream(socket));
                    while (reader.ReadLine() != "")
                    {
                    }
                    reply(socket);
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// The head and the first bytes of the body that sent gives (all by default), then the
        /// connection closes, or is reset
        /// </summary>
        public static Action<Socket> Reply(string status, byte[] body, int sent = -1, bool reset = false)
        {
            return socket =>
            {
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 " + status + "\r\nContent-Length: " + body.Length + "\r\n\r\n");
                socket.Send(head.Concat(body.Take(sent < 0 ? body.Length : sent)).ToArray());
                Thread.Sleep(500);
                socket.LingerState = new LingerOption(reset, 0);
                socket.Close();
            };
        }

        public static Action<Socket> Version(string version)
        {
            return Reply("200 OK", Encoding.ASCII.GetBytes(version));
        }

        public static byte[] Zip()
        {
            string zip = Path.Combine(Files.NewFolder(), "client.zip");
            Files.GameZip(zip);
            return File.ReadAllBytes(zip);
        }
    }

    /// <summary>
    /// A launcher in a process of its own under Mono, with the settings the start command gives it
    /// </summary>
    public sealed class LauncherProcess : IDisposable
    {
        public readonly string Folder = Files.NewFolder();
        public readonly string Home;
        public readonly Process Process;

        /// <summary>
        /// The harness, Tests.exe, with its steps
        /// </summary>
        public LauncherProcess(string home, int cdnPort, params string[] steps)
            : this("mono", Path.Combine(Files.Bin, "Tests.exe") + "\" \"" + string.Join("\" \"", steps), home, cdnPort)
        {
        }

        private LauncherProcess(string host, string arguments, string home, int cdnPort)
        {
            Home = home ?? Files.NewFolder();
            var info = new ProcessStartInfo(host, "\"" + arguments + "\"");
            info.UseShellExecute = false;
            info.WorkingDirectory = Folder;
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + cdnPort;
            info.EnvironmentVariables["PATH"] = Path.Combine(Files.Stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            info.EnvironmentVariables["NETSH_LOG"] = Path.Combine(Folder, "netsh.log");
            Process = Process.Start(info);
        }

        /// <summary>
        /// Launch_bradarex.exe itself, run as the start command runs it: by a copy of the Mono
        /// runtime named Launch_bradarex, so that its process name and main module are its own
        /// </summary>
        public static LauncherProcess Program(int cdnPort)
        {
            string host = Path.Combine(Files.Bin, "Launch_bradarex");
            if (!File.Exists(host))
            {
                File.Copy("/usr/bin/mono", host);
            }
            return new LauncherProcess(host, Path.Combine(Files.Bin, "Launch_bradarex.exe"), null, cdnPort);
        }

        public string Client(string file)
        {
            return Path.Combine(Home, "CYTELOR", file);
        }

        public string Read(string file)
        {
            string path = Path.Combine(Folder, file);
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>
        /// Waits for the launcher to end on its own and gives its exit code
        /// </summary>
        public int Exit()
        {
            Assert.True(Process.WaitForExit(60000), "the launcher did not end; Trace.log:\n" + Read("Trace.log"));
            return Process.ExitCode;
        }

        public void Dispose()
        {
            if (!Process.HasExited)
            {
                Process.Kill();
            }
        }
    }
}
