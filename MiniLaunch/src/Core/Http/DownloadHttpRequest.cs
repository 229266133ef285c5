/*
 * Downloads a URL's body into a file on a worker thread, keeping a byte total and a 0-to-1
 * fraction that the manager's timer reads through Update. SendRequest_Override opens the file,
 * sends the request and copies the response in 1024-byte blocks. When a response ends before its
 * own Content-Length, it reopens the file at its end and asks for the rest with a Range request.
 * It loops until one response is read in full.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace MiniLaunch.Classes.Core.Http
{
	/// <summary>
	/// Download common request
	/// </summary>
	public class DownloadHttpRequest : BaseHttpRequest<DownloadHttpRequest>, IProgress, IHttpReq
	{
		public float Progress
		{
			get { return _progress; }
		}

		public long FileSize
		{
			get { return _fileSize; }
		}

		/// <summary>
		/// Called on each timer tick: it passes the current fraction to the progress callback, then
		/// returns IsDone so the manager drops the request once SendRequest has finished, after one
		/// last callback.
		/// </summary>
		public bool Update()
		{
			if (_progressAction != null)
			{
				_progressAction(this, _progress);
			}
			return IsDone;
		}

		private string _filePath;
		private float _progress;
		private Action<DownloadHttpRequest, float> _progressAction;
		private long _fileSize; //文件字节数
		private bool _isBreakpointContinue; //是否断点续传

		/// <summary>
		/// Create request
		/// </summary>
		/// <param name="sendType">Send Request type</param>
		/// <param name="url">Request Address</param>
		/// <param name="sendDatas">Request parameters: parameter name, parameters</param>
		/// <param name="filePath">File path: for write</param>
		/// <param name="doneAction">Request complete callback method</param>
		/// <param name="progressAction"></param>
		public DownloadHttpRequest(HttpReqType sendType, string url,
			Dictionary<string, string> sendDatas, String filePath,
			Action<DownloadHttpRequest> doneAction, Action<DownloadHttpRequest, float> progressAction)
			: base(sendType, url, sendDatas, doneAction)
		{
			_filePath = filePath;
			_progressAction = progressAction;
		}

		protected override void SendRequest_Override(HttpReqType sendType, string url,
			Dictionary<string, string> sendDatas, out HttpStatusCode statusCode, out string result)
		{
			bool isBreakpointContinue = false;
			long fileSizeTemp = 0;
			int readCount = 0;

			do
			{
				// The first pass truncates any old file, and retries keep the bytes already
				// written. Example: Content-Length is 10000 but the stream ends at 6000, so the
				// next pass seeks to byte 6000 and sends AddRange(6000).
				FileMode fileMode = (isBreakpointContinue) ? FileMode.OpenOrCreate : FileMode.Create;
				using (Stream writeFileStrem = new FileStream(_filePath, fileMode))
				{
					var request = CreateRequest(sendType, url, sendDatas);
					if (isBreakpointContinue)
					{
						long fileLength = writeFileStrem.Length;
						// A new FileStream starts at position 0, so seeking by its length from
						// Current lands at the end of the partial file.
						writeFileStrem.Seek(fileLength, SeekOrigin.Current);
						request.AddRange(readCount);
					}
					using (var response = (HttpWebResponse)request.GetResponse())
					{
						statusCode = response.StatusCode;

						// Analytical reply content
						Stream stream = response.GetResponseStream();

						if (stream == null)
						{
							result = "OnReceive stream == null";
							return;
						}

						// On a retry this is the length of the remaining range, so only the first
						// response sets the total used for progress. In the example the second
						// response reports 4000, and the fraction ends at 10000 / 10000 = 1.
						long fileSize = response.ContentLength;
						if (!isBreakpointContinue)
						{
							fileSizeTemp = fileSize;
							_fileSize = fileSizeTemp;
						}

						byte[] buf = new byte[1024];
						int curReadCount = stream.Read(buf, 0, buf.Length);
						long curContentLen = curReadCount;
						readCount += curReadCount;
						while (curReadCount > 0)
						{
							writeFileStrem.Write(buf, 0, curReadCount);

							curReadCount = stream.Read(buf, 0, buf.Length);
							readCount += curReadCount;

							//断点续传 curContentLen 记录从范围开始就一直叠加 用来判断是否已读完
							curContentLen += curReadCount;

							_progress = ((float)readCount) / fileSizeTemp;
						}
						// curContentLen counts only this response's bytes, so falling short of its
						// own Content-Length starts another ranged pass.
						if (curContentLen < fileSize)
						{
							isBreakpointContinue = true;
						}
						else
						{
							isBreakpointContinue = false;
						}
					}
				}
			} while (isBreakpointContinue);

			result = "Download Finished";
		}
	}
}
