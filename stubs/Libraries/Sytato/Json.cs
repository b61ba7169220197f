/*
 * Replaces the Sytato.Utility.Json library: JSON reading and writing through Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace Sytato.Utility.Json
{
	public sealed class JsonInputSettings
	{
		/// <summary>
		/// True if members that the target type lacks are ignored rather than refused.
		/// </summary>
		public bool IgnoresExtraProperties { get; set; }
	}

	public static class JsonUtility
	{
		public static string ToJson(this object value)
		{
			return JsonConvert.SerializeObject(value);
		}

		public static T FromJson<T>(this string json, JsonInputSettings settings)
		{
			var ignoresExtraProperties = settings != null && settings.IgnoresExtraProperties;
			return JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings { MissingMemberHandling = ignoresExtraProperties ? MissingMemberHandling.Ignore : MissingMemberHandling.Error });
		}
	}
}
