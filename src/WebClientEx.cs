/*
 * A WebClient that attaches one CookieContainer to each HTTP request and adds each HTTP response's
 * cookies back into it. Cookies set by one call are therefore sent on later calls that share the
 * same container.
 */
using System;
using System.IO;
using System.Net;
using Resto.Front.Api.V5;

namespace Resto.Front.Api.RenvoLor
{
	/// <summary>
	///     Обертка WebClient с сохранением сессии
	/// </summary>
	public class WebClientEx : WebClient
	{
		private CookieContainer container = new CookieContainer();

		/// <summary>
		/// The container passed in replaces the one from the field initializer, so clients built on
		/// the same container share cookies.
		/// </summary>
		public WebClientEx(CookieContainer container)
		{
			this.container = container;
		}

		public CookieContainer CookieContainer
		{
			get
			{
				return this.container;
			}
			set
			{
				this.container = value;
			}
		}

		protected override WebRequest GetWebRequest(Uri address)
		{
			var webRequest = base.GetWebRequest(address);
			var httpWebRequest = webRequest as HttpWebRequest;
			// Only HTTP requests carry cookies; other request types pass through unchanged.
			if (httpWebRequest != null)
			{
				httpWebRequest.CookieContainer = this.container;
			}
			return webRequest;
		}

		protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
		{
			new StreamReader(request.GetRequestStream()).ReadToEnd();
			var webResponse = base.GetWebResponse(request, result);
			this.ReadCookies(webResponse);
			return webResponse;
		}

		protected override WebResponse GetWebResponse(WebRequest request)
		{
			var webResponse = base.GetWebResponse(request);
			this.ReadCookies(webResponse);
			return webResponse;
		}

		/// <summary>
		///     Сохранение куки с запроса
		/// </summary>
		private void ReadCookies(WebResponse r)
		{
			// Non-HTTP responses add nothing to the container.
			var httpWebResponse = r as HttpWebResponse;
			if (httpWebResponse != null)
			{
				var cookies = httpWebResponse.Cookies;
				this.container.Add(cookies);
			}
		}
	}
}
