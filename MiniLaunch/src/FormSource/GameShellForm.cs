/*
 * Hosts the game's window: the game window becomes a child of this borderless window and is kept
 * filling its client area. The launch manager passes on the game's requests to move the window by
 * the cursor's offset, to change its state and to bring it back.
 */
using MiniLaunch.Classes.Core;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MiniLaunch.Classes.FormSource
{
    public class GameShellForm : Form
    {
        /// <summary>
        /// 游戏窗口句柄
        /// </summary>
        private IntPtr _gameWindowHandle;
        /// <summary>
        /// 开始移动时的光标位置
        /// </summary>
        private Point _startMovePoint;
        /// <summary>
        /// 开始移动时的窗口位置
        /// </summary>
        private Point _startMoveLocation;

        public GameShellForm(IntPtr gameWindowHandle)
        {
            InitializeComponent();

            _gameWindowHandle = gameWindowHandle;
            Win32.SetParent(_gameWindowHandle, Handle);
            FitGameWindow();
        }

        /// <summary>
        /// 开始移动窗口
        /// </summary>
        public void OnGameMsgWindowStartMove(int x, int y)
        {
            _startMovePoint = new Point(x, y);
            _startMoveLocation = Location;
        }

        /// <summary>
        /// 按光标的偏移移动窗口
        /// </summary>
        public void OnGameMsgWindowMove(int x, int y)
        {
            Location = new Point(_startMoveLocation.X + x - _startMovePoint.X, _startMoveLocation.Y + y - _startMovePoint.Y);
        }

        /// <summary>
        /// 结束移动窗口
        /// </summary>
        public void OnGameMsgWindowEndMove(int x, int y)
        {
            OnGameMsgWindowMove(x, y);
        }

        public void WindowMaximized()
        {
            WindowState = FormWindowState.Maximized;
        }

        public void WindowMinimized()
        {
            WindowState = FormWindowState.Minimized;
        }

        public void WindowNormal()
        {
            WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// 重新打开游戏窗口
        /// </summary>
        public void ReOpenGame()
        {
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            Activate();
        }

        private void GameShellForm_SizeChanged(object sender, EventArgs e)
        {
            FitGameWindow();
        }

        /// <summary>
        /// 游戏窗口填满客户区
        /// </summary>
        private void FitGameWindow()
        {
            Win32.MoveWindow(_gameWindowHandle, 0, 0, ClientSize.Width, ClientSize.Height, true);
        }

        #region Component Designer generated code
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private IContainer components = null;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // GameShellForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(1280, 720);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "GameShellForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "街篮高手";
            this.SizeChanged += new System.EventHandler(this.GameShellForm_SizeChanged);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
