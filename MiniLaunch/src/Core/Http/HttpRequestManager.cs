/*
 * Runs HTTP requests on thread-pool workers and hands their results back on the thread that
 * created the manager, through a Windows Forms timer ticking every 17 ms. Send queues the work,
 * and Send_Internal performs the request and adds it to the finished list under a lock. OnTimer
 * first polls the requests that report progress, then fires the completion callbacks of finished
 * ones. The timer only ticks while that thread pumps messages, and each instance, whether from
 * GetInstance or the public constructor, has its own timer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace MiniLaunch.Classes.Core.Http
{
    public class HttpRequestManager
    {
        /// <summary>
        /// Creates the shared instance on the first call; later calls return the same object.
        /// </summary>
        public static HttpRequestManager GetInstance()
        {
            if (_instance != null)
            {
                return _instance;
            }

            _instance = new HttpRequestManager();
            return _instance;
        }

        protected readonly List<IHttpReq> _finishRequests = new List<IHttpReq>();
        protected readonly List<IProgress> _inProgressRequests = new List<IProgress>();

        private readonly object _lockObj = new object();

        private static HttpRequestManager _instance;

        public HttpRequestManager()
        {
            var timer = new System.Windows.Forms.Timer();
            timer.Tick += OnTimer;
            timer.Interval = 17;
            timer.Enabled = true;
        }

        /// <summary>
        /// Send common HTTP request
        /// </summary>
        /// <param name="sendType"></param>
        /// <param name="url"></param>
        /// <param name="sendDatas"></param>
        /// <param name="doneAction"></param>
        public CommonHttpRequest SendCommonHttpRequest(HttpReqType sendType, string url, Dictionary<string, string> sendDatas, Action<CommonHttpRequest> doneAction = null)
        {
            var httpRequest = new CommonHttpRequest(sendType, url, sendDatas, doneAction);
            Send(httpRequest);
            return httpRequest;
        }

        /// <summary>
        /// Send download HTTP request
        /// </summary>
        /// <param name="sendType"></param>
        /// <param name="url"></param>
        /// <param name="sendDatas"></param>
        /// <param name="filePath"></param>
        /// <param name="doneAction"></param>
        /// <param name="progressAction"></param>
        public DownloadHttpRequest SendDownloadHttpRequest(HttpReqType sendType, string url, Dictionary<string, string> sendDatas, string filePath,
            Action<DownloadHttpRequest> doneAction = null, Action<DownloadHttpRequest, float> progressAction = null)
        {
            var httpRequest = new DownloadHttpRequest(sendType, url, sendDatas, filePath, doneAction, progressAction);
            Send(httpRequest);
            return httpRequest;
        }

        /// <summary>
        /// Send HTTP request
        /// </summary>
        /// <param name="httpReq"></param>
        public void Send(IHttpReq httpReq)
        {
            // Download requests join the progress list on the caller's thread before the work is
            // queued, so progress can be reported from the first tick.
            var progressReq = httpReq as IProgress;
            if (progressReq != null)
            {
                _inProgressRequests.Add(progressReq);
            }

            ThreadPool.QueueUserWorkItem(o =>
            {
                Send_Internal(httpReq);
            }, httpReq);
        }

        /// <summary>
        /// On timer
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTimer(object sender, EventArgs e)
        {
            // i advances only when an entry stays. After RemoveAt the next entry slides into slot
            // i and is checked without being skipped.
            int i = 0;
            while (_inProgressRequests.Count > i)
            {
                var progressReq = _inProgressRequests[i];
                if (progressReq.Update())
                {
                    _inProgressRequests.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }

            // The finished list is copied and cleared under the lock, and the callbacks run while
            // the lock is still held. A worker that finishes meanwhile waits at Send_Internal's
            // lock until the callbacks return. Each callback fires once, since DispatchAction
            // clears it.
            lock (_lockObj)
            {
                if (_finishRequests.Count <= 0)
                {
                    return;
                }
                var copyreq = new List<IHttpReq>(_finishRequests);
                _finishRequests.Clear();

                foreach (var httpReq in copyreq)
                {
                    httpReq.DispatchAction();
                }
            }
        }

        /// <summary>
        /// Send Internal Realization
        /// </summary>
        /// <param name="httpReq"></param>
        private void Send_Internal(IHttpReq httpReq)
        {
            if (httpReq != null)
            {
                // SendRequest catches request exceptions itself and marks the request done, so a
                // failed request still reaches the finished list and gets its callback.
                httpReq.SendRequest();
                lock (_lockObj)
                {
                    _finishRequests.Add(httpReq);
                }
            }
        }
    }
}
