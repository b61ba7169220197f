/*
 * Looks up a string by name across several resource managers in the given order and returns the
 * first non-null match.
 */
using System.Linq;
using System.Resources;
using Sytato.Utility;
using Sytato.Utility.Logging;

namespace Lorvinix.Mobile.ViewModels.Util
{
	public sealed class StringResources
	{
		public StringResources(params ResourceManager[] resourceManagers)
		{
			m_resourceManagers = resourceManagers;
		}

		/// <summary>
		/// ResourceManagers for all Resource classes referenced by this StringResources.
		/// </summary>
		public ResourceManager[] ResourceManagers => m_resourceManagers;

		public string this[string stringResourceName]
		{
			get
			{
				string resource = null;

				foreach (var resourceManager in m_resourceManagers)
				{
					// GetString resolves against the current UI culture.
					resource = resourceManager.GetString(stringResourceName);
					if (resource != null)
						break;
				}

				// If every manager misses, or the list is empty, this logs a warning naming each
				// manager's type and returns null instead of throwing.
				if (resource == null)
					Log.Warn("No string resource found for {0} in {1}", stringResourceName, m_resourceManagers.Select(x => x.GetType().FullName).Join(", "));

				return resource;
			}
		}

		readonly ResourceManager[] m_resourceManagers;
		static readonly Logger Log = LogManager.GetLogger(typeof (StringResources).Name);
	}
}
