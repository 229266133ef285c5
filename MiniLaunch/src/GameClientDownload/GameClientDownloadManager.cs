/*
 * Keeps the local game client in step with the server's version string. CheckAndDownload starts a
 * chain of callbacks: CheckVersion compares the server version with the one saved on disk, and a
 * mismatch leads to StartDownload, which shows the progress form, downloads the zip and saves the
 * new version. OnDownloadFinish then unpacks the zip into the game bin directory. Runs end in
 * OnSuccessed, which closes the form and calls the finish callback, or in OnFailed, which restarts
 * the check or asks the user to retry or quit.
 */
using MiniLaunch.Classes.Common;
using MiniLaunch.Classes.Core;
using MiniLaunch.Classes.Core.Http;
using System;
using System.IO;
using System.Diagnostics;
using MiniLaunch.Classes.FormSource;
using MiniLaunch.Classes.Core.ZipHelper;
using System.Windows.Forms;
using System.Text;
using System.Net;

namespace MiniLaunch.Classes.GameClientDownload
{
    public class GameClientDownloadManager : BaseSingleton<GameClientDownloadManager>
    {
        public enum DownloadCode
        {
            Ok,
            CheckVersionFailed,
            DownloadFailed,
            UnzipFailed,
        }

        private Action _downloadFinishAction;
        private Action<Form> _downloadFormClosedAction;

        private DownloadProgressForm _downloadProgressForm;

        private bool _isDownloading;

        //是哪个阶段的下载失败了, 给内部定义使用的
        private DownloadCode _downloadCode;

        /// <summary>
        /// Call this only while no run is in progress. The flag is cleared only by OnSuccessed; a
        /// run the user cancels ends the process instead.
        /// </summary>
        public void CheckAndDownload(Action downloadFinishAction, Action<Form> downloadFormClosedAction)
        {
            Trace.Assert(!_isDownloading, "只能同时进行一个客户端下载任务");
            _isDownloading = true;
            _downloadFinishAction = downloadFinishAction;
            _downloadFormClosedAction = downloadFormClosedAction;

            CreateDir();
            CheckVersion();
        }

        /// <summary>
        /// Removes the saved version file and the game bin directory. Any error is only logged, so
        /// callers cannot tell whether the cleanup happened.
        /// </summary>
        public void CleanCache()
        {
            try
            {
                string versionPath = Utility.GetVersionFileSavePath();
                File.Delete(versionPath);
                Utility.DeleteDirectory(Utility.GetGameBinDir());
            }
            catch (Exception e)
            {
                Trace.TraceWarning("CleanCache fail: " + e.Message);
            }
        }

        private void CreateDir()
        {
            try
            {
                string gameRootPath = Utility.GetGameDataRootPath();
                Directory.CreateDirectory(gameRootPath);
                string gameBinDir = Utility.GetGameBinDir();
                Directory.CreateDirectory(gameBinDir);
            }
            catch (Exception e)
            {
                Trace.WriteLine("CreateDir" + e);
            }
        }

        /// <summary>
        /// 解析版本文件地址
        /// </summary>
        private void CheckVersion()
        {
            // Appending the current UTC tick count makes every request URL distinct, so an
            // intermediate cache cannot answer with an old version.
            string versionUrl = Utility.GetClientVersionUrl() + "?" + DateTime.UtcNow.Ticks;
            Trace.WriteLine("versionUrl: " + versionUrl);
            HttpRequestManager.GetInstance().SendCommonHttpRequest(HttpReqType.Get, versionUrl, null,
                (httpReq) =>
                {
                    Trace.WriteLine("CheckVersion: " + httpReq.Code + "\nResult: " + httpReq.Result);
                    try
                    {
                        if (httpReq.Code != HttpStatusCode.OK)
                        {
                            _downloadCode = DownloadCode.CheckVersionFailed;
                            string errorMsg = null;
                            // A nonzero WebExceptionStatus means the request failed before a
                            // usable HTTP response, so that status is shown; otherwise the
                            // server's response body is shown.
                            if (httpReq.WebExceptionStatus != 0)
                            {
                                errorMsg = "版本校验失败: " + httpReq.WebExceptionStatus;
                            }
                            else
                            {
                                errorMsg = "版本校验失败: " + httpReq.Result;
                            }

                            OnFailed(errorMsg);
                            return;
                        }

                        //服务器版本
                        string serverVersion = httpReq.Result;

                        //本地版本
                        string versionPath = Utility.GetVersionFileSavePath();
                        bool bNeedDownload = false;
                        using (Stream originSave = new FileStream(versionPath, FileMode.OpenOrCreate))
                        {
                            //不需要判断是否文件存在，FileMode.OpenOrCreate会自动处理，不存在就会创建该文件
                            int bytesSize = (int)originSave.Length;
                            byte[] bytes = new byte[bytesSize];
                            originSave.Read(bytes, 0, bytes.Length);
                            // An empty or just-created file yields an empty string, which never
                            // equals a non-empty server version and so forces a download.
                            string localVersion = Encoding.UTF8.GetString(bytes);
                            Trace.WriteLine("localVersionStr: " + localVersion);
                            // The comparison is exact and ordinal: a trailing newline or space on
                            // either side counts as a different version and triggers a full
                            // download.
                            bNeedDownload = !localVersion.Equals(serverVersion, StringComparison.Ordinal);
                        }

                        if (bNeedDownload)
                        {
                            StartDownload(serverVersion);
                        }
                        else
                        {
                            OnSuccessed();
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("CheckVersion httpReq error: " + e);
                        OnFailed("版本校验失败");
                    }
                });
        }

        private void StartDownload(string version)
        {
            // Deleting the version file first means that if the download is interrupted, the next
            // check finds no local version and downloads again.
            CleanCache();

            // On a retried run, the form from the earlier attempt is still open and is reused,
            // since only OnSuccessed clears it.
            if (_downloadProgressForm == null)
            {
                _downloadProgressForm = new DownloadProgressForm((form) =>
                {
                    // OnSuccessed clears _isDownloading before closing the form, so this callback
                    // fires only when the form is closed while a run is still active.
                    if (_isDownloading)
                    {
                        _downloadFormClosedAction(form);
                    }
                });
                _downloadProgressForm.Show();
                _downloadProgressForm.Progress = 0;
            }

            string downloadUrl = Utility.GetDownloadRootUrl() + version + ".zip";
            Trace.WriteLine("downloadUrl: " + downloadUrl);
            string tempFilePath = Utility.GetTempFileSavePath();
            HttpRequestManager.GetInstance().SendDownloadHttpRequest(HttpReqType.Get, downloadUrl, null, tempFilePath,
                (httpReq) => //done
                {
                    Trace.WriteLine("StartDownload done: " + httpReq.Code + "\nResult: " + httpReq.Result);
                    if (httpReq.Code != HttpStatusCode.OK && httpReq.Code != HttpStatusCode.PartialContent)
                    {
                        _downloadCode = DownloadCode.DownloadFailed;
                        OnFailed("下载失败");
                        return;
                    }

                    //重新下载游戏客户端了清掉版本信息，以防覆盖过下载的低版本客户端包后，版本信息还是旧的，
                    //导致无法更新客户端，现在改成这样续更新子版本的同时解压成功失败都会更新版本信息到磁盘上，
                    //这样反正是以磁盘上的版本为准，你覆盖低版本的客户端包了， 至少失败时压缩包是本地已下载最新的，
                    //压缩也成功，就等于是升级过子版本了，不用覆盖成旧子版本decompress全新重来。
                    string versionPath = Utility.GetVersionFileSavePath();
                    // FileMode.Create truncates any existing file, so the file holds exactly the
                    // UTF-8 bytes of the new version.
                    using (Stream originSave = new FileStream(versionPath, FileMode.Create))
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(version);
                        originSave.Write(bytes, 0, bytes.Length);
                    }

                    OnDownloadFinish();
                },
                (httpReq, progress) => //progress
                {
                    // Progress is a fraction of the whole file, and FileSize is divided by
                    // 1,000,000 to give megabytes. A 250,000,000-byte file at 0.4 shows 40.00%
                    // with 100.00M/250.00M.
                    if (_downloadProgressForm != null)
                    {
                        _downloadProgressForm.Progress = progress;
                        _downloadProgressForm.ProgressInfo = string.Format("游戏正在加载{0:P2}({1:0.00}M/{2:0.00}M)",
                            progress, httpReq.FileSize * progress / 1000000f, httpReq.FileSize / 1000000f);
                    }
                });
        }

        private void OnDownloadFinish()
        {
            // Unpacking is retried immediately: tryTime runs from 0 to 4, so up to five attempts
            // are made before the failure is reported.
            int tryTime = 0;
            while (true)
            {
                try
                {
                    string zipFile = Utility.GetTempFileSavePath();
                    string binDir = Utility.GetGameBinDir();
                    // Clearing the bin directory before each attempt keeps files from a partial
                    // earlier unpack out of the result.
                    Utility.DeleteDirectory(binDir);
                    //unzip
                    ZipHelper.UnZip(zipFile, binDir);
                    OnSuccessed();
                    break;
                }
                catch (Exception e)
                {
                    Trace.WriteLine("OnDownloadFinish failed: " + tryTime + "\n" + e);
                    if (tryTime > 3)
                    {
                        _downloadCode = DownloadCode.UnzipFailed;
                        OnFailed("解压失败");
                        break;
                    }
                }

                tryTime++;
            }
        }

        /// <summary>
        /// Clears the flag first so that closing the form does not fire the close callback, then
        /// fills the bar, closes and drops the form, and runs the finish callback. The form is null
        /// when no download was needed.
        /// </summary>
        private void OnSuccessed()
        {
            Trace.WriteLine("OnSuccessed: " + _downloadCode);
            _isDownloading = false;
            if (_downloadProgressForm != null)
            {
                _downloadProgressForm.Progress = 1;
                _downloadProgressForm.Close();
                _downloadProgressForm = null;
            }

            if (_downloadFinishAction != null)
            {
                _downloadFinishAction();
            }
        }

        /// <summary>
        /// The first failure while Utility.IsSwitchDownloadUrl returns false calls
        /// SwitchDownloadUrl and silently restarts from the version check. Later failures ask the
        /// user: Retry switches again and restarts, and Cancel ends the process with exit code 0.
        /// The dialog owner is null if the failure came before any download.
        /// </summary>
        private void OnFailed(string msg)
        {
            Trace.WriteLine("OnFailed: " + _downloadCode + "\n  msg: " + msg);
            if (!Utility.IsSwitchDownloadUrl())
            {
                Utility.SwitchDownloadUrl();
                CheckVersion();
            }
            else
            {
                DialogResult result = MessageBox.Show(_downloadProgressForm, msg, "提示", MessageBoxButtons.RetryCancel);
                if (result == DialogResult.Retry)
                {
                    Utility.SwitchDownloadUrl();
                    CheckVersion();
                }
                else if (result == DialogResult.Cancel)
                {
                    Environment.Exit(0);
                }
            }
        }
    }
}
