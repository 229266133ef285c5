using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using MiniLaunch.Classes.Core.Http;

namespace MiniLaunch.Classes.Core.Http
{
	/// <summary>
	/// For internet download common request
	/// </summary>
	public class CommonHttpRequest : BaseHttpRequest<CommonHttpRequest>
	{
		/// <summary>
		/// Create request
		/// </summary>
		/// <param name="sendType">Send Request type</param>
		/// <param name="url">Request Address</param>
		/// <param name="sendDatas">Request parameters: parameter name, parameters</param>
		/// <param name="doneAction">Request complete callback method</param>
		public CommonHttpRequest(HttpReqType sendType, string url,
			Dictionary<string, string> sendDatas, Action<CommonHttpRequest> doneAction)
			: base(sendType, url, sendDatas, doneAction)
		{
		}

		protected override void SendRequest_Override(HttpReqType sendType, string url,
			Dictionary<string, string> sendDatas, out HttpStatusCode statusCode, out string result)
		{
			// Create request
			var request = CreateRequest(sendType, url, sendDatas);

			// Reply Request
			using (var response = (HttpWebResponse)request.GetResponse())
			{
				// Returns the HTTP status code
				statusCode = response.StatusCode;

				// Analytical reply content
				Stream stream = response.GetResponseStream();

				if (stream == null)
				{
					result = "OnReceive stream == null";
					return;
				}

				StreamReader reader = new StreamReader(stream);
				result = reader.ReadToEnd();
			}
		}
	}
}
