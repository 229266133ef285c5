using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Launch_bradarex.Classes.FormSource;

namespace Tests
{
    /// <summary>
    /// Runs the launcher as Program.Main does, in a process of its own, and plays the parts of the
    /// login page and the user: each argument is a step, taken on the UI thread once it can be.
    ///   login:ARGS        the page calls LoginFinish(ARGS)
    ///   login-closed      waits until the login window and its background have closed
    ///   close-login       the background's close button is clicked
    ///   close-progress    the progress window is closed
    ///   answer:RESULT     the message box is answered (Retry, Cancel, OK)
    ///   throw             the login window's painting throws an exception
    /// Each step taken is written to Trace.log.
    /// </summary>
    public static class Harness
    {
        private static Queue<string> _steps;

        [STAThread]
        public static void Main(string[] args)
        {
            _steps = new Queue<string>(args);
            var timer = new Timer { Interval = 1 };
            timer.Tick += (sender, e) =>
            {
                if (_steps.Count > 0 && TryStep(_steps.Peek()))
                {
                    Trace.WriteLine("harness: " + _steps.Dequeue());
                }
            };
            timer.Start();
            typeof(StartForm).Assembly.EntryPoint.Invoke(null, null);
        }

        private static bool TryStep(string step)
        {
            string[] parts = step.Split(new[] { ':' }, 2);
            Form[] forms = Application.OpenForms.Cast<Form>().ToArray();
            switch (parts[0])
            {
                case "login":
                    ContentForm content = forms.OfType<ContentForm>().FirstOrDefault();
                    content?.LoginFinish(parts[1]);
                    return content != null;
                case "login-closed":
                    return !forms.Any(f => f is ContentForm || f is BackgroundForm);
                case "close-login":
                    BackgroundForm background = forms.OfType<BackgroundForm>().FirstOrDefault();
                    if (background == null)
                    {
                        return false;
                    }
                    Mouse.Raise(background, "OnMouseDown", 910, 90);
                    Mouse.Raise(background, "OnMouseUp", 910, 90);
                    return true;
                case "close-progress":
                    Form progress = forms.FirstOrDefault(f => f.GetType().Name == "DownloadProgressForm");
                    progress?.Close();
                    return progress != null;
                case "answer":
                    Form box = forms.FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                    if (box != null)
                    {
                        box.DialogResult = (DialogResult)Enum.Parse(typeof(DialogResult), parts[1]);
                    }
                    return box != null;
                case "throw":
                    ContentForm painted = forms.OfType<ContentForm>().FirstOrDefault();
                    if (painted == null)
                    {
                        return false;
                    }
                    PaintEventHandler fail = null;
                    fail = (sender, e) =>
                    {
                        painted.Paint -= fail;
                        throw new InvalidOperationException("harness throw");
                    };
                    painted.Paint += fail;
                    painted.Invalidate();
                    return true;
                default:
                    throw new ArgumentException("harness step " + step);
            }
        }
    }

    public static class Mouse
    {
        /// <summary>
        /// Raises a Control mouse event (OnMouseDown, OnMouseMove, OnMouseUp) with the left button
        /// </summary>
        public static void Raise(Control control, string method, int x, int y)
        {
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }
    }
}
