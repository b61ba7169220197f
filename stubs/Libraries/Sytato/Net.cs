/*
 * Replaces the Sytato.Utility.Net and Sytato.Utility.Json.Web libraries: web service request
 * settings, responses that keep their status and headers, and the exception for a failed request.
 */
using System;
using System.Net;
using System.Net.Http;

namespace Sytato.Utility.Net
{
	public sealed class WebServiceRequestSettings
	{
		public Func<WebServiceRequestInfo, string> AuthorizationHeaderCreator { get; set; }
		public string UserAgent { get; set; }
		public bool Disable100Continue { get; set; }
		public bool DisableNagleAlgorithm { get; set; }
		public TimeSpan? DefaultTimeout { get; set; }

		/// <summary>
		/// Creates the client that sends a request; the client is not disposed after it.
		/// </summary>
		public Func<HttpClient> GetHttpClient { get; set; }
	}

	public sealed class WebServiceRequestInfo
	{
		public Uri Uri { get; set; }
		public string Method { get; set; }
	}

	public class WebServiceResponse
	{
		public HttpStatusCode? StatusCode { get; set; }
		public WebHeaderCollection Headers { get; set; }
	}

	public class WebServiceException : Exception
	{
		public WebServiceException(string message, Exception innerException = null)
			: base(message ?? "The web service request failed.", innerException)
		{
		}

		public HttpStatusCode? ResponseStatusCode { get; set; }
		public WebHeaderCollection ResponseHeaders { get; set; }
		public WebServiceResponse Response { get; set; }
	}

	public static class HttpWebRequestUtility
	{
		/// <summary>
		/// Creates "name/version" from the version of the type's assembly.
		/// </summary>
		public static string CreateUserAgent(string name, Type type)
		{
			return name + "/" + TypeUtility.GetAssembly(type).GetName().Version;
		}
	}
}

namespace Sytato.Utility.Json.Web
{
	using Sytato.Utility.Net;

	public class AutoWebServiceResponse : WebServiceResponse
	{
		public WebServiceException CreateException()
		{
			return CreateException(null, null);
		}

		public WebServiceException CreateException(string message, Exception innerException)
		{
			return new WebServiceException(message ?? "The web service answered " + StatusCode + ".", innerException)
			{
				ResponseStatusCode = StatusCode,
				ResponseHeaders = Headers,
				Response = this,
			};
		}
	}

	public class LorvinixAuthenticationWebServiceResponse : AutoWebServiceResponse
	{
		public bool Unauthorized
		{
			get { return StatusCode == HttpStatusCode.Unauthorized; }
		}

		public string WwwAuthenticate
		{
			get { return Headers?["WWW-Authenticate"]; }
		}

		public string SetCookie
		{
			get { return Headers?["Set-Cookie"]; }
		}
	}
}
