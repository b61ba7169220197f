using System.IO;

namespace Lorvinix.Mobile.IO
{
	/// <summary>
	/// Provides static methods for the creation, copying, deletion, moving, and opening of a single file, and aids in the creation of FileStream objects.
	/// </summary>
	public static class File
	{
		/// <summary>
		/// Determines whether a file exists.
		/// </summary>
		/// <param name="path">The relative path of the file to test. This string is not case-sensitive.</param>
		/// <returns>true if the caller has the rights required to read the specified file; otherwise, false. Also returns false if path is null, has zero length, or specifies a directory, the caller does not have sufficient permissions to read the specified file, no such file exists, or an error occurs while opening the file.</returns>
		public static bool Exists(string path)
		{
			return PlatformServices.Instance.FileExists(path);
		}

		/// <summary>
		/// Moves a specified file to a new location, providing the option to specify a new file name.
		/// </summary>
		/// <param name="sourceFileName">The name of the file to move (must be in the standard directory).</param>
		/// <param name="destFileName">The relative new path and file name of the file. You cannot use this method to overwrite an existing file.</param>
		public static void Move(string sourceFileName, string destFileName)
		{
			PlatformServices.Instance.Move(sourceFileName, destFileName);
		}

		/// <summary>
		/// Deletes the specified file, if it exists.
		/// </summary>
		/// <param name="path">The relative path of the file to delete (must be in the standard directory).</param>
		/// <returns>true if a file was successfully deleted, or if it never existed; otherwise false</returns>
		public static bool TryDelete(string path)
		{
			return PlatformServices.Instance.TryDeleteFile(path);
		}
	}			
}
