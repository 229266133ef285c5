using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace MiniLaunch.Classes.Core.Http
{
	/// <summary>
	/// The base class called by the http request.
	/// Register a callback method
	/// </summary>
	/// <typeparam name="T">The type of http request</typeparam>
	public abstract class BaseHttpRequest<T> : IHttpReq where T : BaseHttpRequest<T>
	{
		HttpReqType _reqType;
		string _url;
		Dictionary<string, string> _sendDatas;

		Action<T> _onEndHandle;
		private HttpStatusCode _code;
		private WebExceptionStatus _webExceptionStatus;
		private string _result;
		private bool _isDone = false;

		public bool IsDone
		{
			get { return _isDone; }
		}

		public HttpStatusCode Code
		{
			get { return _code; }
		}

		public WebExceptionStatus WebExceptionStatus
		{
			get { return _webExceptionStatus; }
		}

		public string Result
		{
			get { return _result; }
		}

		public BaseHttpRequest(HttpReqType sendType, string url, Dictionary<string, string> sendDatas,
			Action<T> doneAction)
		{
			_reqType = sendType;
			_url = url;
			_sendDatas = sendDatas;
			_onEndHandle = doneAction;
		}

		/// <summary>
		/// Rewrite this method
		/// To get a good way to implement http request
		/// </summary>
		/// <param name="sendType">Http request type</param>
		/// <param name="url">Request Address</param>
		/// <param name="sendDatas">Request parameters: parameter name, parameters</param>
		protected abstract void SendRequest_Override(HttpReqType sendType, string url,
			Dictionary<string, string> sendDatas,
			out HttpStatusCode statusCode, out string result);

		/// <summary>
		/// Send a network request
		/// </summary>
		public void SendRequest()
		{
		    _code = 0;
			_result = null;
			try
			{
				HttpStatusCode code;
				string result;
				SendRequest_Override(_reqType, _url, _sendDatas, out code, out result);
				_code = code;
				_result = result;
			}
			catch (WebException e)
			{
				_webExceptionStatus = e.Status;

				Trace.TraceWarning("CommonHttpRequest WebException: " + e);

			    _result = e.Message;
			}
			catch (Exception e)
			{
				Trace.TraceWarning("CommonHttpRequest Exception: " + e);

			    _result = e.Message;
			}
			finally
			{
				// A failed request is done too, so it leaves the manager's progress list.
				_isDone = true;
			}
		}

		/// <summary>
		/// Events Complete
		/// </summary>
		public void DispatchAction()
		{
			if (_onEndHandle != null)
			{
				_onEndHandle(this as T);
				_onEndHandle = null;
			}
		}

		/// <summary>
		/// Creating network request
		/// </summary>
		/// <param name="sendType">Http requests type</param>
		/// <param name="url">Sent address</param>
		/// <param name="sendDatas">Request parameters: parameter name, parameters</param>
		/// <returns>Created request</returns>
		protected static HttpWebRequest CreateRequest(HttpReqType sendType, string url,
			Dictionary<string, string> sendDatas)
		{
			HttpWebRequest request = null;

			// Resolving Parameters
			string strPostData = null;
			if (sendDatas != null && sendDatas.Count > 0)
			{
				foreach (KeyValuePair<string, string> kv in sendDatas)
				{
					if (strPostData == null)
					{
						strPostData = "";
					}
					else
					{
						strPostData += "&";
					}
					strPostData += System.Web.HttpUtility.UrlEncode(kv.Key, Encoding.UTF8) + "="
						+ System.Web.HttpUtility.UrlEncode(kv.Value, Encoding.UTF8);
				}
			}

			// GET request
			if (sendType == HttpReqType.Get)
			{
				string getUrl = url;
				if (strPostData != null)
				{
					getUrl += "?" + strPostData;
				}

				request = (HttpWebRequest) WebRequest.Create(getUrl);
				request.Method = "GET";
			}
			// POST request to send the data
			else
			{
				request = (HttpWebRequest) WebRequest.Create(url);
				request.Method = "POST";
				if (strPostData != null)
				{
					byte[] byteArray = Encoding.ASCII.GetBytes(strPostData);
					request.ContentLength = byteArray.Length;
					using (Stream sendStream = request.GetRequestStream())
					{
						sendStream.Write(byteArray, 0, byteArray.Length);
					}
				}
			}

			return request;
		}
	}
}
