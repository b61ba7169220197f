/*
 * Stand-in for the account services server, a sign-in service that is not rebuilt: an HttpListener
 * on 127.0.0.1 at a free port that answers GET users/{id} and GET users/{id}/groups from the users,
 * access tokens and groups given to it in code. A request whose oauth_token is not a known access
 * token gets 401 with a WWW-Authenticate header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Sytato.Utility.Json;
using Lorvinix.AccountServices.V1.Client.Dtos.Groups;
using Lorvinix.AccountServices.V1.Client.Dtos.Users;

namespace Lorvinix.AccountServices.StandIn
{
	public sealed class AccountServicesServer : IDisposable
	{
		public AccountServicesServer()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = ((IPEndPoint) probe.LocalEndpoint).Port;
			probe.Stop();

			BaseUri = new Uri("http://127.0.0.1:" + port + "/");
			m_listener = new HttpListener();
			m_listener.Prefixes.Add(BaseUri.AbsoluteUri);
			m_listener.Start();
			Task.Run(Serve);
		}

		public Uri BaseUri { get; }

		/// <summary>
		/// Adds a user, who signs in with the access token and belongs to the groups.
		/// </summary>
		public void AddUser(UserDto user, string accessToken, params GroupDto[] groups)
		{
			lock (m_lock)
			{
				m_users[user.Id.Value] = user;
				m_groups[user.Id.Value] = groups.ToList();
				m_accessTokens.Add(accessToken);
			}
		}

		public void Dispose()
		{
			m_listener.Close();
		}

		async Task Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = await m_listener.GetContextAsync();
				}
				catch (Exception exception) when (exception is HttpListenerException || exception is ObjectDisposedException)
				{
					return;
				}

				using (var response = context.Response)
				{
					var body = Answer(context.Request, response);
					if (body != null)
					{
						var bytes = Encoding.UTF8.GetBytes(body.ToJson());
						response.ContentType = "application/json";
						response.OutputStream.Write(bytes, 0, bytes.Length);
					}
				}
			}
		}

		object Answer(HttpListenerRequest request, HttpListenerResponse response)
		{
			var token = Regex.Match(request.Headers["Authorization"] ?? "", "oauth_token=\"([^\"]*)\"");
			var path = request.Url.AbsolutePath.Trim('/').Split('/');
			int userId;
			lock (m_lock)
			{
				if (!token.Success || !m_accessTokens.Contains(Uri.UnescapeDataString(token.Groups[1].Value)))
				{
					response.StatusCode = (int) HttpStatusCode.Unauthorized;
					response.AddHeader("WWW-Authenticate", "OAuth realm=\"" + BaseUri.AbsoluteUri + "\"");
					return null;
				}

				if (path.Length < 2 || path[0] != "users" || !int.TryParse(path[1], out userId) || !m_users.ContainsKey(userId))
				{
					response.StatusCode = (int) HttpStatusCode.NotFound;
					return null;
				}

				if (path.Length == 2)
					return m_users[userId];

				if (path.Length != 3 || path[2] != "groups")
				{
					response.StatusCode = (int) HttpStatusCode.NotFound;
					return null;
				}

				var groups = m_groups[userId];
				var start = int.Parse(request.QueryString["start"] ?? "0");
				var page = groups.Skip(start).Take(int.Parse(request.QueryString["limit"] ?? "100")).ToList();
				return new GroupCollectionDto { Groups = page, Start = start, Count = page.Count, Total = groups.Count };
			}
		}

		readonly object m_lock = new object();
		readonly HttpListener m_listener;
		readonly Dictionary<int, UserDto> m_users = new Dictionary<int, UserDto>();
		readonly Dictionary<int, List<GroupDto>> m_groups = new Dictionary<int, List<GroupDto>>();
		readonly HashSet<string> m_accessTokens = new HashSet<string>();
	}
}
