/*
 * A repeating job, scheduled every five minutes under the application lifecycle, that caches the
 * user's groups by group id so GetNameForGroupId can resolve names. Each run pages through the
 * user's groups from account services, 100 at a time, until the reported total is reached or a
 * page fails. GroupsUpdated is raised when at least one page arrived. Cached entries are added or
 * overwritten and never removed. Runs are skipped while the authentication manager reports that
 * the user must reauthenticate.
 */
namespace Lorvinix.Mobile.Accounts
{
	using System;
	using System.Collections.Concurrent;
	using System.Diagnostics;
	using System.Threading;
	using System.Threading.Tasks;
	using Sytato.Utility;
	using Sytato.Utility.Logging;
	using Sytato.Utility.Net;
	using Lorvinix.AccountServices.V1.Client;
	using Lorvinix.AccountServices.V1.Client.Dtos.Groups;
	using Lorvinix.Mobile.Lifecycle;

	public class CommunityGroupsManager : LimitedInactivityRepeatingJob
	{
		private const int c_groupLimit = 100;

		private readonly int m_userId;
		private readonly AccountServicesClient m_accountServicesClient;
		private readonly AuthenticationManager m_authenticationManager;
		private readonly ConcurrentDictionary<int, GroupDto> m_groupsDictionary;

		public event EventHandler GroupsUpdated;

		public CommunityGroupsManager(int userId, AccountServicesClient accountServicesClient, AuthenticationManager authenticationManager, IApplicationLifecycle applicationLifecycle)
			: base(TimeSpan.FromMinutes(5), applicationLifecycle)
		{
			if (accountServicesClient == null)
			{
				throw new ArgumentNullException("accountServicesClient");
			}

			if (authenticationManager == null)
			{
				throw new ArgumentNullException("authenticationManager");
			}

			m_accountServicesClient = accountServicesClient;
			m_authenticationManager = authenticationManager;
			m_groupsDictionary = new ConcurrentDictionary<int, GroupDto>();
			m_userId = userId;
		}

		public string GetNameForGroupId(int groupId)
		{
			GroupDto info;
			m_groupsDictionary.TryGetValue(groupId, out info);
			// Null for an id not yet loaded.
			return info?.Name;
		}

		protected override async Task RunCore(CancellationToken token)
		{
			if (await this.LoadGroups())
			{
				this.GroupsUpdated.Raise(this);
			}
		}

		private async Task<bool> LoadGroups()
		{
			if (m_authenticationManager.NeedsAuthentication)
			{
				Log.Info("Not updating groups, user needs to reauthenticate.");
				return false;
			}

			bool groupsUpdated = false;
			bool hasMore = true;
			bool hasError = false;
			int startIndex = 0;
			// A failed page stops the loop, but pages already loaded stay cached and still count
			// as an update.
			while (hasMore && !hasError)
			{
				Log.Debug("Loading groups starting at {0}", startIndex);
				// Task.Run unwraps the async method's task, so this awaits the page result itself.
				var groups = await Task.Run(() => GetGroupsForUser(m_userId, startIndex, m_accountServicesClient));
				if (groups != null)
				{
					foreach (var groupDto in groups.Groups)
					{
						// Groups without an id cannot be keyed and are skipped.
						if (groupDto.GroupId.HasValue)
						{
							m_groupsDictionary[groupDto.GroupId.Value] = groupDto;
						}
					}

					// Example: Start 0, Count 100, Total 250 gives 100 < 250, so the next request
					// starts at 100. Start 200, Count 50 gives 250, which is not below 250, so the
					// loop stops.
					hasMore = (groups.Start.Value + groups.Count.Value) < groups.Total.Value;
					startIndex += groups.Count.Value;
					Log.Debug("Loaded groups, current {0}, total {1}, has more {2}", m_groupsDictionary.Count - 1, groups.Total.Value, hasMore);
					groupsUpdated = true;
				}
				else
				{
					Log.Warn("Failed to load groups");
					hasError = true;
				}
			}

			return groupsUpdated;
		}

		private static async Task<GroupCollectionDto> GetGroupsForUser(int userId, int start, AccountServicesClient accountServicesClient)
		{
			GroupCollectionDto groups = null;

			try
			{
				// Requests one page of at most c_groupLimit groups beginning at start.
				GetGroupsResponse response = await Task.Run(() => accountServicesClient.GetGroups(
					userId,
					null,
					null,
					null,
					null,
					null,
					null,
					null,
					null,
					start,
					c_groupLimit,
					null,
					null,
					null,
					null,
					null,
					"Alias"));

				AuthenticationLostUtility.ValidateAuthentication(response);

				var ok = response.OK;
				if (ok != null)
				{
					groups = ok;
				}
				else
				{
					// A response without an OK body yields null, which the caller treats as a
					// failed page.
					Log.Warn("GetGroupsForUser response not OK: {0}", response.CreateException());
				}
			}
			catch (WebServiceException ex)
			{
				Log.Warn("GetGroupsForUser failed: {0}", ex);
			}

			if (groups != null)
			{
				Log.Debug("Got {0} groups", groups.Count);
				return groups;
			}

			return null;
		}

		private static readonly Logger Log = LogManager.GetLogger(typeof(CommunityGroupsManager).Name);
	}
}
