using System.IO;

namespace Lorvinix.Mobile.IO
{
	/// <summary>
	/// Provides static methods for the creation, moving, and enumeration of directories and subdirectories.
	/// </summary>
	public static class Directory
	{
		/// <summary>
		/// Returns the names of files (including their paths) in the specified directory.
		/// </summary>
		/// <param name="path">The relative path of the directory to search. This string is not case-sensitive.</param>
		/// <returns></returns>
		public static string[] GetFiles(string path)
		{
			return PlatformServices.Instance.GetFiles(path);
		}

		/// <summary>
		/// Creates all directories and subdirectories in the specified path.
		/// </summary>
		/// <param name="path">The relative path of the directory to create.</param>
		/// <returns>true if the directory was create or already present; otherwise false (such as if the path is too long).</returns>
		public static bool CreateDirectory(string path)
		{
			return PlatformServices.Instance.CreateDirectory(path);
		}

		/// <summary>
		/// Determines whether the directory exists.
		/// </summary>
		/// <param name="path">The relative path for the directory to test. This string is not case-sensitive.</param>
		/// <returns>true if the caller has the rights required to read information about the specified directory; otherwise, false. Also returns false if path is null, has zero length, or does not specify an existing directory.</returns>
		public static bool Exists(string path)
		{
			return PlatformServices.Instance.DirectoryExists(path);
		}
	}
}
