/*
 * Replaces the account services client library: synchronous GETs of a user and of a user's groups
 * under the service's base URI, signed by the request settings and read as JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Sytato.Utility.Json;
using Sytato.Utility.Json.Web;
using Sytato.Utility.Net;
using Lorvinix.AccountServices.V1.Client.Dtos.Groups;
using Lorvinix.AccountServices.V1.Client.Dtos.Users;

namespace Lorvinix.AccountServices.V1.Client
{
	public sealed class AccountServicesClientSettings
	{
		public JsonInputSettings JsonInputSettings { get; set; }
		public WebServiceRequestSettings RequestSettings { get; set; }
		public string ConsumerToken { get; set; }
		public string ConsumerSecret { get; set; }
		public string AccessToken { get; set; }
		public string AccessSecret { get; set; }
		public string Storefront { get; set; }
	}

	public sealed class GetUserResponse : LorvinixAuthenticationWebServiceResponse
	{
		public UserDto OK { get; set; }
	}

	public sealed class GetGroupsResponse : LorvinixAuthenticationWebServiceResponse
	{
		public GroupCollectionDto OK { get; set; }
	}

	public sealed class AccountServicesClient
	{
		public AccountServicesClient(Uri baseUri, AccountServicesClientSettings settings, string clientName)
		{
			m_baseUri = baseUri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal) ? baseUri : new Uri(baseUri.AbsoluteUri + "/");
			m_settings = settings;
			m_clientName = clientName;
		}

		public GetUserResponse GetUser(int userId)
		{
			return Get<GetUserResponse, UserDto>("users/" + userId.ToString(CultureInfo.InvariantCulture), (response, ok) => response.OK = ok);
		}

		/// <summary>
		/// Gets one page of the user's groups; each filter that is not null goes into the query.
		/// </summary>
		public GetGroupsResponse GetGroups(int userId, string name, string kind, string privacy, string membership, string role, string category, string query, string location, int? start, int? limit, string groupIds, string excludeGroupIds, string createdAfter, string modifiedAfter, string expand, string fields)
		{
			var parameters = new Dictionary<string, object>
			{
				{ "name", name }, { "kind", kind }, { "privacy", privacy }, { "membership", membership }, { "role", role }, { "category", category },
				{ "q", query }, { "location", location }, { "start", start }, { "limit", limit }, { "groupIds", groupIds }, { "excludeGroupIds", excludeGroupIds },
				{ "createdAfter", createdAfter }, { "modifiedAfter", modifiedAfter }, { "expand", expand }, { "fields", fields },
			};
			var queryString = string.Join("&", parameters.Where(x => x.Value != null)
				.Select(x => x.Key + "=" + Uri.EscapeDataString(Convert.ToString(x.Value, CultureInfo.InvariantCulture))));

			return Get<GetGroupsResponse, GroupCollectionDto>("users/" + userId.ToString(CultureInfo.InvariantCulture) + "/groups?" + queryString, (response, ok) => response.OK = ok);
		}

		TResponse Get<TResponse, TOk>(string relativeUri, Action<TResponse, TOk> setOk)
			where TResponse : AutoWebServiceResponse, new()
		{
			var uri = new Uri(m_baseUri, relativeUri);
			var requestSettings = m_settings.RequestSettings ?? new WebServiceRequestSettings();
			using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
			using (var timeout = new CancellationTokenSource(requestSettings.DefaultTimeout ?? TimeSpan.FromMinutes(1)))
			{
				var authorization = requestSettings.AuthorizationHeaderCreator?.Invoke(new WebServiceRequestInfo { Uri = uri, Method = "GET" });
				if (authorization != null)
					request.Headers.TryAddWithoutValidation("Authorization", authorization);
				request.Headers.TryAddWithoutValidation("User-Agent", (requestSettings.UserAgent + " " + m_clientName).Trim());
				if (requestSettings.Disable100Continue)
					request.Headers.ExpectContinue = false;

				// A client from the settings shares the platform's handler, so it is never disposed.
				var client = requestSettings.GetHttpClient?.Invoke() ?? s_defaultClient;
				try
				{
					using (var message = client.SendAsync(request, timeout.Token).GetAwaiter().GetResult())
					{
						var response = new TResponse { StatusCode = message.StatusCode, Headers = new WebHeaderCollection() };
						foreach (var header in message.Headers.Concat(message.Content.Headers))
							response.Headers.Add(header.Key, string.Join(", ", header.Value));
						if (message.StatusCode == HttpStatusCode.OK)
							setOk(response, message.Content.ReadAsStringAsync().GetAwaiter().GetResult().FromJson<TOk>(m_settings.JsonInputSettings));
						return response;
					}
				}
				catch (Exception exception) when (exception is HttpRequestException || exception is OperationCanceledException)
				{
					throw new WebServiceException("The request to " + uri + " failed.", exception);
				}
			}
		}

		static readonly HttpClient s_defaultClient = new HttpClient();

		readonly Uri m_baseUri;
		readonly AccountServicesClientSettings m_settings;
		readonly string m_clientName;
	}
}
