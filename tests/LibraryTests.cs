/*
 * Exercises the launcher's library code with xUnit tests. The areas covered are layered drawing
 * and mouse dispatch, HTTP get, post and resumable download against a local HttpListener, zip and
 * unzip, the Utility path and URL helpers, JSON parsing, and the singleton and launch manager
 * base. Anything that makes forms, timers or UI callbacks runs inside Ui.Run on the one shared UI
 * thread, and moves forward only when Ui.PumpUntil or Application.DoEvents pumps messages there.
 * Drawing checks render objects into an offscreen bitmap through Draw, then read pixels back
 * through AssertPixel. Utility, the singleton and the environment variables hold process-wide
 * state, so each test depends on what earlier tests left behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using MiniLaunch.Classes.Common;
using MiniLaunch.Classes.Core;
using MiniLaunch.Classes.Core.BaseLayeredForm;
using MiniLaunch.Classes.Core.BaseLayeredForm.Animations;
using MiniLaunch.Classes.Core.Http;
using MiniLaunch.Classes.Core.ZipHelper;
using MiniLaunch.Classes.FormSource;
using SimpleJSON;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Mixes two kinds of test: offscreen drawing checks that need no form, and form tests that
    /// must run on the UI thread through Ui.Run.
    /// </summary>
    public class LayeredWindowTests
    {
        /// <summary>
        /// The new Bitmap starts fully transparent, and the objects are drawn in argument order, so
        /// later ones land on top. The caller owns the bitmap and disposes it. Drawing can also
        /// step an object's animations, as the turned image below shows with its angle set after a
        /// single draw.
        /// </summary>
        private static Bitmap Draw(int width, int height, params LayeredObject[] objects)
        {
            var bitmap = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                foreach (LayeredObject layeredObject in objects)
                {
                    layeredObject.DrawInForm(g);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Allows each channel to be off by up to 2, to absorb rounding from blending. When the
        /// expected alpha is 0, only the alpha is checked. A cleared pixel is (0,0,0,0) while
        /// Color.Transparent is (0,255,255,255), so a full compare would fail.
        /// </summary>
        private static void AssertPixel(Color expected, Bitmap bitmap, int x, int y)
        {
            Color actual = bitmap.GetPixel(x, y);
            // For example, expected (128,255,0,0) against actual (127,254,0,0) gives differences
            // of 1, 1, 0 and 0, which all pass.
            bool near = new[] { expected.A - actual.A, expected.R - actual.R, expected.G - actual.G, expected.B - actual.B }.All(d => Math.Abs(d) < 3);
            Assert.True(expected.A == 0 ? actual.A == 0 : near, "(" + x + ", " + y + "): " + actual);
        }

        /// <summary>
        /// Draws a shown form's children on its timer, then proves that closing the form stops that
        /// timer.
        /// </summary>
        [Fact]
        public void FormDrawsItsChildrenOnEveryTick()
        {
            Ui.Run(() =>
            {
                var form = new BaseLayeredForm { ClientSize = new Size(120, 60) };
                var ball = new LayeredImage(Ui.Solid(20, 20, Color.Orange));
                // Each draw turns the image by the given number of degrees. The 90-degree case
                // below reaches 90 after one draw, so here each tick adds 2.
                ball.AddAnimation(new RotationAnimation(2));
                form.AddChild(ball);
                form.AddChild(new LayeredButton(Ui.Solid(20, 20, Color.Blue), button => { }));
                form.AddChild(new LayeredText("60%", null, 12, Color.White, Color.Black, null));
                form.Show();
                // An angle of 10 or more needs at least five draws at 2 degrees each, which
                // confirms the timer kept ticking.
                Ui.PumpUntil(() => ball.Angle >= 10);
                form.Close();
                // The angle is captured after Close. The sleep and pump give a timer that is still
                // live the chance to tick and change it, and the assert shows none did.
                float angle = ball.Angle;
                Thread.Sleep(100);
                Application.DoEvents();
                Assert.Equal(angle, ball.Angle);
            });
        }

        /// <summary>
        /// The red bottom image sits at its default place and covers pixel (2,2). The blue top
        /// image is centred on (20,10), so it spans x 15..24 and y 5..14 and hides the red there.
        /// </summary>
        [Fact]
        public void ImagesAreDrawnInOrderWherePositionAnchorScaleRotationAndPartPutThem()
        {
            var bottom = new LayeredImage(Ui.Solid(40, 20, Color.Red));
            var top = new LayeredImage(Ui.Solid(10, 10, Color.Blue));
            top.AnchorPoint = new PointF(0.5f, 0.5f);
            top.Position = new Point(20, 10);
            using (Bitmap bitmap = Draw(40, 20, bottom, top))
            {
                AssertPixel(Color.Blue, bitmap, 20, 10);
                AssertPixel(Color.Red, bitmap, 2, 2);
            }

            // Moved after its first draw.
            top.Position = new Point(30, 10);
            // Drawn alone after moving, the image is blue at (30,10) and empty at (20,10). This
            // shows the position is read again on each draw and not kept from the first one.
            using (Bitmap bitmap = Draw(40, 20, top))
            {
                AssertPixel(Color.Blue, bitmap, 30, 10);
                AssertPixel(Color.Transparent, bitmap, 20, 10);
            }

            // Scaled to twice its width and cut to its blue left half, as the progress bar is.
            Bitmap blueAndLime = Ui.Solid(10, 4, Color.Blue);
            // Builds a 10x4 source: blue on x 0..4 and lime on x 5..9.
            using (Graphics g = Graphics.FromImage(blueAndLime))
            {
                g.FillRectangle(Brushes.Lime, 5, 0, 5, 4);
            }
            var bar = new LayeredImage(blueAndLime);
            bar.AnchorPoint = new PointF(0, 0.5f);
            bar.Position = new Point(5, 20);
            bar.Scale = new PointF(2, 1);
            bar.RectProportion = new RectangleF(0, 0, 0.5f, 1);
            // The anchor is at the left edge and the vertical centre, at (5,20). Scaling by 2
            // makes the image 20 wide, and RectProportion keeps the left half of the source, so 5
            // blue source columns are drawn as x 5..14. That makes (12,20) blue and (16,20) empty;
            // the lime half would have filled x 15..24.
            using (Bitmap bitmap = Draw(40, 40, bar))
            {
                AssertPixel(Color.Blue, bitmap, 12, 20);
                AssertPixel(Color.Transparent, bitmap, 16, 20);
            }

            // Turned a quarter by its animation on its first draw.
            var turned = new LayeredImage(Ui.Solid(20, 4, Color.Blue));
            // Unturned, the 20x4 bar centred on (20,20) covers x 10..29 and y 18..21. Turned 90
            // degrees it covers x 18..21 and y 10..29, so (20,28) is blue and (28,20) is empty.
            turned.AnchorPoint = new PointF(0.5f, 0.5f);
            turned.Position = new Point(20, 20);
            turned.AddAnimation(new RotationAnimation(90));
            using (Bitmap bitmap = Draw(40, 40, turned))
            {
                Assert.Equal(90f, turned.Angle);
                AssertPixel(Color.Blue, bitmap, 20, 28);
                AssertPixel(Color.Transparent, bitmap, 28, 20);
            }
        }

        [Fact]
        public void OpacityAndColorTintTheImage()
        {
            // A white source makes the tinted result the tint colour itself, and opacity 128
            // halves the alpha, giving (128,255,0,0).
            var image = new LayeredImage(Ui.Solid(10, 10, Color.White));
            image.Color = Color.FromArgb(255, 0, 0);
            image.Opacity = 128;
            using (Bitmap bitmap = Draw(10, 10, image))
            {
                AssertPixel(Color.FromArgb(128, 255, 0, 0), bitmap, 5, 5);
            }
        }

        [Fact]
        public void TextIsMeasuredAgainWhenItChangesAndStaysCentredOnItsPosition()
        {
            var text = new LayeredText("1", null, 12, Color.White, Color.Black, null);
            text.AnchorPoint = new PointF(0.5f, 0.5f);
            text.Position = new Point(150, 20);
            // Size is already known before any draw, so the width comes from measuring at
            // construction.
            int narrow = text.Size.Width;
            // The text is drawn once before it changes, so the new width below must come from
            // measuring again, not from a size kept at the first draw.
            using (Draw(300, 40, text))
            {
            }
            text.Text = "100.00% (10.00M/10.00M)";
            Assert.True(text.Size.Width > narrow * 5);
            using (Bitmap bitmap = Draw(300, 40, text))
            {
                // Lists each column holding at least one pixel with any alpha, so First and Last
                // are the leftmost and rightmost inked columns.
                var columns = Enumerable.Range(0, 300).Where(x => Enumerable.Range(0, 40).Any(y => bitmap.GetPixel(x, y).A > 0)).ToArray();
                // With the anchor at the centre and the position at x 150, the ink should span 150
                // ± width/2. Up to 5 pixels of inset are allowed for the space at each end of the
                // glyph run.
                Assert.InRange(columns.First(), 150 - text.Size.Width / 2, 150 - text.Size.Width / 2 + 5);
                Assert.InRange(columns.Last(), 150 + text.Size.Width / 2 - 5, 150 + text.Size.Width / 2);
            }
        }

        /// <summary>
        /// Counts hover calls. The overrides do not call the base methods, so only the counting
        /// happens.
        /// </summary>
        private class HoverProbe : LayeredImage
        {
            public int Entered;
            public int Left;

            public HoverProbe(Image image) : base(image)
            {
            }

            public override void OnMouseEnter(MouseEventArgs e)
            {
                Entered++;
            }

            public override void OnMouseLeave(MouseEventArgs e)
            {
                Left++;
            }
        }

        /// <summary>
        /// The blue button is added after the red one and overlaps it, so at (15,15) both lie under
        /// the pointer. The three press and release pairs expect these results: top only; nothing,
        /// because the release at (80,80) is off both buttons; and bottom only, because only red
        /// covers (40,40).
        /// </summary>
        [Fact]
        public void TopButtonTakesThePressAndClicksOnlyWhenReleasedOverIt()
        {
            Ui.Run(() =>
            {
                var form = new BaseLayeredForm { ClientSize = new Size(100, 100) };
                form.Show();
                var clicks = new List<string>();
                form.AddChild(new LayeredButton(Ui.Solid(50, 50, Color.Red), button => clicks.Add("bottom")));
                var top = new LayeredButton(Ui.Solid(20, 20, Color.Blue), button => clicks.Add("top"));
                top.Position = new Point(10, 10);
                form.AddChild(top);

                Mouse.Raise(form, "OnMouseDown", 15, 15);
                Mouse.Raise(form, "OnMouseUp", 15, 15);
                Mouse.Raise(form, "OnMouseDown", 15, 15);
                Mouse.Raise(form, "OnMouseMove", 80, 80);
                Mouse.Raise(form, "OnMouseUp", 80, 80);
                Mouse.Raise(form, "OnMouseDown", 40, 40);
                Mouse.Raise(form, "OnMouseUp", 40, 40);

                // The list holds no "bottom" from the first pair, which shows the press goes to
                // the topmost button alone.
                Assert.Equal(new[] { "top", "bottom" }, clicks);
                form.Close();
            });
        }

        /// <summary>
        /// Three moves inside the 20x20 probe at the origin must raise a single enter. The move to
        /// (50,50) is outside it and must raise a single leave.
        /// </summary>
        [Fact]
        public void HoverEntersOnceAndLeavesWhenThePointerMovesOff()
        {
            Ui.Run(() =>
            {
                var form = new BaseLayeredForm { ClientSize = new Size(100, 100) };
                form.Show();
                var probe = new HoverProbe(Ui.Solid(20, 20, Color.Blue));
                form.AddChild(probe);

                Mouse.Raise(form, "OnMouseMove", 5, 5);
                Mouse.Raise(form, "OnMouseMove", 6, 6);
                Mouse.Raise(form, "OnMouseMove", 7, 7);
                Assert.Equal(1, probe.Entered);
                Assert.Equal(0, probe.Left);

                Mouse.Raise(form, "OnMouseMove", 50, 50);
                Assert.Equal(1, probe.Left);
                form.Close();
            });
        }

        /// <summary>
        /// The constructor's callback receives the form when it closes. The progress values are set
        /// between pumps, with a short sleep before the last pump so the form can apply them to its
        /// bar image.
        /// </summary>
        [Fact]
        public void ProgressFormDrawsTheBarToTheProgressAndCallsBackWhenClosed()
        {
            Ui.Run(() =>
            {
                Form closed = null;
                var form = new DownloadProgressForm(f => closed = f);
                form.Show();
                form.Progress = 0;
                Application.DoEvents();
                form.Progress = 0.5f;
                form.ProgressInfo = "50.00%";
                Thread.Sleep(50);
                Application.DoEvents();

                Assert.Equal("50.00%", form.ProgressInfo);
                // Reads the private bar image by reflection, so renaming that field breaks this
                // line.
                var bar = (LayeredImage)typeof(DownloadProgressForm).GetField("_progressImage", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                // Position (0, height/2) puts the bar inside a bitmap of its own size, assuming
                // its anchor is the left edge and vertical centre. At progress 0.5, ink must stop
                // near the middle column, with 2 pixels of margin on each side.
                bar.Position = new Point(0, bar.Size.Height / 2);
                using (Bitmap bitmap = Draw(bar.Size.Width, bar.Size.Height, bar))
                {
                    Assert.True(bitmap.GetPixel(bar.Size.Width / 2 - 2, 2).A > 0);
                    Assert.Equal(0, bitmap.GetPixel(bar.Size.Width / 2 + 2, 2).A);
                }

                form.Close();
                Assert.Same(form, closed);
            });
        }
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own listener, port and
    /// request log, and Dispose closes the listener afterwards.
    /// </summary>
    public sealed class HttpTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _url;
        /// <summary>
        /// Holds one entry per request, in the form "METHOD query body range", written by the
        /// server thread under a lock. The query keeps its leading '?', and the range is empty when
        /// no Range header came.
        /// </summary>
        private readonly List<string> _seen = new List<string>();

        public HttpTests()
        {
            _url = "http://127.0.0.1:" + Files.FreePort() + "/";
            _listener.Prefixes.Add(_url);
            _listener.Start();
        }

        /// <summary>
        /// A background thread serves exactly replies.Length requests in order. It reads each body
        /// in full, logs the request and replies before accepting the next. Being a background
        /// thread, it does not keep the process alive if fewer requests arrive.
        /// </summary>
        private void Serve(params Action<HttpListenerContext>[] replies)
        {
            new Thread(() =>
            {
                foreach (Action<HttpListenerContext> reply in replies)
                {
                    HttpListenerContext context = _listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    lock (_seen)
                    {
                        _seen.Add(context.Request.HttpMethod + " " + context.Request.Url.Query + " " + body + " " + context.Request.Headers["Range"]);
                    }
                    reply(context);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The advertised Content-Length is always the full data length. When length is given, only
        /// that many bytes are written before the abort. For example, a length of 80000 on 200000
        /// bytes advertises 200000, sends 80000 and then drops.
        /// </summary>
        private static Action<HttpListenerContext> Reply(HttpStatusCode code, byte[] data, int length = -1)
        {
            return context =>
            {
                context.Response.StatusCode = (int)code;
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, length < 0 ? data.Length : length);
                if (length < 0)
                {
                    context.Response.Close();
                }
                else
                {
                    // Cut short: the connection drops before the whole length has come.
                    context.Response.OutputStream.Flush();
                    // The pause lets the flushed bytes be read before Abort drops the connection.
                    Thread.Sleep(100);
                    context.Response.Abort();
                }
            };
        }

        /// <summary>
        /// Closing the listener frees its port for the next test instance.
        /// </summary>
        public void Dispose()
        {
            _listener.Close();
        }

        [Fact]
        public void GetAndPostSendEachParameterEncodedAndCallBackOnTheUiThread()
        {
            Serve(Reply(HttpStatusCode.OK, Encoding.UTF8.GetBytes("got it")), Reply(HttpStatusCode.OK, new byte[0]));
            // The values hold a space, '&', '+' and '=', so they come back intact below only if
            // each one was percent-encoded.
            var parameters = new Dictionary<string, string> { { "name", "a b&c" }, { "sum", "1+1=2" } };
            Ui.Run(() =>
            {
                Thread uiThread = Thread.CurrentThread;
                Thread callbackThread = null;
                // Records which thread runs the completion callback. The POST below passes none
                // and is polled through IsDone instead.
                CommonHttpRequest get = HttpRequestManager.GetInstance().SendCommonHttpRequest(HttpReqType.Get, _url + "get", parameters, request => callbackThread = Thread.CurrentThread);
                Ui.PumpUntil(() => callbackThread != null);
                CommonHttpRequest post = HttpRequestManager.GetInstance().SendCommonHttpRequest(HttpReqType.Post, _url + "post", parameters);
                Ui.PumpUntil(() => post.IsDone);

                Assert.Same(uiThread, callbackThread);
                Assert.Equal(HttpStatusCode.OK, get.Code);
                Assert.Equal("got it", get.Result);
            });

            // Both requests have finished by the time Ui.Run returns, so the log holds the GET at
            // index 0 and the POST at index 1. Splitting on spaces works because the encoded query
            // and body contain none.
            string[] getLine = _seen[0].Split(' ');
            Assert.Equal("GET", getLine[0]);
            var query = HttpUtility.ParseQueryString(getLine[1]);
            Assert.Equal("a b&c", query["name"]);
            Assert.Equal("1+1=2", query["sum"]);
            string[] postLine = _seen[1].Split(' ');
            Assert.Equal("POST", postLine[0]);
            // For the POST, the parameters are read from the body field, not the query.
            var form = HttpUtility.ParseQueryString(postLine[2]);
            Assert.Equal("a b&c", form["name"]);
            Assert.Equal("1+1=2", form["sum"]);
        }

        [Fact]
        public void NotFoundEndsTheDownloadWithAProtocolError()
        {
            Serve(Reply(HttpStatusCode.NotFound, new byte[0]));
            Ui.Run(() =>
            {
                DownloadHttpRequest done = null;
                // Null parameters are accepted. The file goes into a fresh folder, so nothing is
                // left over from an earlier download.
                HttpRequestManager.GetInstance().SendDownloadHttpRequest(HttpReqType.Get, _url + "missing", null, Path.Combine(Files.NewFolder(), "data.temp"), request => done = request);
                Ui.PumpUntil(() => done != null);

                // Done, so its progress stops
                Assert.True(done.IsDone);
                // A 404 still calls back. WebExceptionStatus.ProtocolError is the status
                // WebException gives for an HTTP error response.
                Assert.NotEqual(HttpStatusCode.OK, done.Code);
                Assert.Equal(WebExceptionStatus.ProtocolError, done.WebExceptionStatus);
            });
        }

        [Fact]
        public void DownloadWritesTheFileReportsProgressAndResumesWhenCutShort()
        {
            // The fixed seed gives the same bytes on every run.
            byte[] data = new byte[200000];
            new Random(7).NextBytes(data);
            // The first reply advertises 200000 bytes but drops after 80000. The download must
            // then ask again from byte 80000, and the second reply answers 206 with the remaining
            // 120000 bytes.
            Serve(Reply(HttpStatusCode.OK, data, 80000), Reply(HttpStatusCode.PartialContent, data.Skip(80000).ToArray()));
            string file = Path.Combine(Files.NewFolder(), "data.temp");
            Ui.Run(() =>
            {
                var progress = new List<float>();
                DownloadHttpRequest done = null;
                HttpRequestManager.GetInstance().SendDownloadHttpRequest(HttpReqType.Get, _url + "client.zip", null, file,
                    request => done = request, (request, value) => progress.Add(value));
                Ui.PumpUntil(() => done != null);

                Assert.Equal(HttpStatusCode.PartialContent, done.Code);
                // FileSize is the full length, not the 120000 bytes of the second reply, and the
                // last progress value reaches 1.
                Assert.Equal(data.Length, done.FileSize);
                Assert.Equal(1f, progress.Last());
            });

            Assert.Equal(data, File.ReadAllBytes(file));
            // The last field of the second logged request is its Range header, which asks for
            // everything from byte 80000 on.
            Assert.Equal("bytes=80000-", _seen[1].Split(' ').Last());
        }
    }

    public class ZipTests
    {
        /// <summary>
        /// Builds a folder named BasketballGame inside a fresh temp folder, holding basketball.exe
        /// and Data/level.dat, and returns that folder's path.
        /// </summary>
        private static string Game()
        {
            string folder = Path.Combine(Files.NewFolder(), "BasketballGame");
            Directory.CreateDirectory(Path.Combine(folder, "Data"));
            File.WriteAllText(Path.Combine(folder, "basketball.exe"), "game");
            File.WriteAllText(Path.Combine(folder, "Data", "level.dat"), "level");
            return folder;
        }

        [Fact]
        public void FoldersAndFilesZipAndUnzipWithAndWithoutPassword()
        {
            string game = Game();
            // A null password means a plain archive. Both rounds must give back the folder's own
            // name as the top entry, so unzipping recreates BasketballGame under the target.
            foreach (string password in new[] { null, "secret" })
            {
                string zip = Path.Combine(Files.NewFolder(), "client.zip");
                string target = Files.NewFolder();
                Assert.True(ZipHelper.Zip(game, zip, password));
                Assert.True(ZipHelper.UnZip(zip, target, password));
                Assert.Equal("game", File.ReadAllText(Path.Combine(target, "BasketballGame", "basketball.exe")));
                Assert.Equal("level", File.ReadAllText(Path.Combine(target, "BasketballGame", "Data", "level.dat")));
            }

            string fileZip = Path.Combine(Files.NewFolder(), "file.zip");
            string fileTarget = Files.NewFolder();
            // Zipping a single file places it at the archive root, so it unzips straight into the
            // target.
            Assert.True(ZipHelper.Zip(Path.Combine(game, "basketball.exe"), fileZip));
            Assert.True(ZipHelper.UnZip(fileZip, fileTarget));
            Assert.Equal("game", File.ReadAllText(Path.Combine(fileTarget, "basketball.exe")));
        }

        [Fact]
        public void UnzipFailsOnAWrongPasswordAndSkipsEntriesOutsideTheFolder()
        {
            string zip = Path.Combine(Files.NewFolder(), "client.zip");
            Assert.True(ZipHelper.Zip(Game(), zip, "secret"));
            // A wrong password makes UnZip return false rather than throw.
            Assert.False(ZipHelper.UnZip(zip, Files.NewFolder(), "wrong"));

            string root = Files.NewFolder();
            string evilZip = Path.Combine(root, "evil.zip");
            // Written directly with SharpZipLib, so the archive can hold an entry whose "../"
            // would resolve to root, the parent of the target. Disposing the stream finishes the
            // archive, and each entry's content is its own name.
            using (var zipStream = new ZipOutputStream(File.Create(evilZip)))
            {
                foreach (string name in new[] { "../outside.txt", "Data/inside.txt" })
                {
                    zipStream.PutNextEntry(new ZipEntry(name));
                    byte[] bytes = Encoding.UTF8.GetBytes(name);
                    zipStream.Write(bytes, 0, bytes.Length);
                }
            }
            string target = Path.Combine(root, "target");
            // UnZip still reports success, extracting the entry inside the target and leaving out
            // the one that climbs above it.
            Assert.True(ZipHelper.UnZip(evilZip, target));
            Assert.True(File.Exists(Path.Combine(target, "Data", "inside.txt")));
            Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
        }
    }

    /// <summary>
    /// Utility keeps static state, so these tests see whatever earlier tests set.
    /// </summary>
    public class UtilityTests
    {
        [Fact]
        public void SwitchingMovesBetweenTheTwoCdns()
        {
            // Expects the download URL to start unswitched. Switching twice returns it to the main
            // host, so the test leaves the state as it found it, and the version URL is the
            // download root plus version.txt.
            Assert.False(Utility.IsSwitchDownloadUrl());
            Assert.Equal("http://cdn-main.example/lq/Windows/Client/version.txt", Utility.GetClientVersionUrl());
            Utility.SwitchDownloadUrl();
            Assert.True(Utility.IsSwitchDownloadUrl());
            Assert.Equal("http://cdn-backup.example/lq/Windows/Client/version.txt", Utility.GetClientVersionUrl());
            Utility.SwitchDownloadUrl();
            Assert.Equal("http://cdn-main.example/lq/Windows/Client/", Utility.GetDownloadRootUrl());
        }

        [Fact]
        public void DataPathsLieUnderTheChosenRoot()
        {
            // The root type persists after this test, so code that runs later sees MyDocuments.
            // The expected paths are built with backslashes to match the strings Utility returns.
            Utility.SetGameDataRootType(Utility.GameDataRootType.CurrentDirectory);
            Assert.Equal(Directory.GetCurrentDirectory() + "\\CYTELOR\\GameBin\\BasketballGame\\basketball.exe", Utility.GetGameExePath());
            Utility.SetGameDataRootType(Utility.GameDataRootType.MyDocuments);
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "\\CYTELOR\\version.txt", Utility.GetVersionFileSavePath());
        }

        [Fact]
        public void DeleteDirectoryRemovesReadOnlyFiles()
        {
            string folder = Files.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            string file = Path.Combine(folder, "sub", "locked.txt");
            File.WriteAllText(file, "x");
            // A read-only file inside a subfolder checks that DeleteDirectory still removes the
            // whole tree.
            File.SetAttributes(file, FileAttributes.ReadOnly);

            Utility.DeleteDirectory(folder);

            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void ParameterToDictionaryKeepsPairsAndSkipsTheRest()
        {
            // The string splits on '&'. " token = abc" is trimmed to token/abc, "flag" has no '='
            // and is dropped, and "sig=ab==" splits at its first '=', keeping "ab==" as the value.
            Dictionary<string, string> parameters = Utility.ParameterToDictionary("uid=1& token = abc&flag&sig=ab==");
            Assert.Equal(new Dictionary<string, string> { { "uid", "1" }, { "token", "abc" }, { "sig", "ab==" } }, parameters);
            // A null input gives an empty dictionary, not an exception.
            Assert.Empty(Utility.ParameterToDictionary(null));
        }
    }

    public class JsonTests
    {
        [Fact]
        public void ParseReadsJsonAndGivesItBackCompact()
        {
            // Parsing and writing back removes all whitespace and keeps the number, true and null
            // values as they were.
            Assert.Equal("{\"pay\":{\"url\":\"http://pay.example/\",\"items\":[1,2.5,true,null]}}",
                JSON.Parse("{ \"pay\": { \"url\": \"http://pay.example/\", \"items\": [1, 2.5, true, null] } }").ToString());
            // ThrowsAny accepts any exception type for the truncated input.
            Assert.ThrowsAny<Exception>(() => JSON.Parse("{ \"pay\": "));
        }
    }

    public class LaunchManagerTests
    {
        /// <summary>
        /// Makes protected members of the base class callable from the test. OnStartLaunch is
        /// overridden with an empty body, so nothing happens when it is called.
        /// </summary>
        private class ProbeLaunchManager : BaseGameLaunchManager<ProbeLaunchManager>
        {
            public override void OnStartLaunch()
            {
            }

            public Form Browse(string url, Size size)
            {
                return OpenUrlInInternalBrowser(url, size);
            }

            public bool FindOtherLauncher()
            {
                return CheckApplicationProcess();
            }

            public void PermitFirewall()
            {
                SetSelfToFireWallPermit();
                SetGameToFireWallPermit();
            }
        }

        [Fact]
        public void SubclassesOpenABrowserFindNoOtherLauncherAndPermitTheFirewall()
        {
            Ui.Run(() =>
            {
                // The browser is a form, so it is made and closed on the UI thread.
                Form browser = BaseSingleton<ProbeLaunchManager>.Instance.Browse("about:blank", new Size(300, 200));
                Assert.IsType<CommonBrowserForm>(browser);
                Assert.Equal(new Size(300, 200), browser.ClientSize);
                Assert.False(browser.ShowInTaskbar);
                browser.Close();
            });
            // Expects no other launcher process to be running.
            Assert.False(BaseSingleton<ProbeLaunchManager>.Instance.FindOtherLauncher());

            string log = Path.Combine(Files.NewFolder(), "netsh.log");
            // These variables stay set in the test process after this test. The PATH entries are
            // joined with ':'.
            Environment.SetEnvironmentVariable("NETSH_LOG", log);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Files.Stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            BaseSingleton<ProbeLaunchManager>.Instance.PermitFirewall();

            string[] rules = File.ReadAllLines(log);
            // One log line is expected per rule, in call order: first the running program's own
            // path, then the game executable from Utility.
            Assert.Equal("advfirewall firewall add rule name=街篮高手 Launch dir=in action=allow program=" + Process.GetCurrentProcess().MainModule.FileName + " enable=yes", rules[0]);
            Assert.Equal("advfirewall firewall add rule name=街篮高手 dir=in action=allow program=" + Utility.GetGameExePath() + " enable=yes", rules[1]);
        }

        [Fact]
        public void EachTypeHasOneSharedInstance()
        {
            // Two reads return the same object, and a fresh List<int> starts empty.
            Assert.Same(BaseSingleton<List<int>>.Instance, BaseSingleton<List<int>>.Instance);
            Assert.Empty(BaseSingleton<List<int>>.Instance);
        }
    }
}
