/*
 * Stand-in for a platform's file services: System.IO under one absolute folder, and local
 * databases through SQLiteConnectorProvider.
 */
using System.IO;
using Sytato.Utility.Data;
using Lorvinix.Mobile.SQLite;

namespace Lorvinix.Mobile.Desktop
{
	public sealed class DesktopPlatformServices : PlatformServices
	{
		public DesktopPlatformServices(string rootPath)
		{
			m_rootPath = Path.GetFullPath(rootPath);
		}

		public override string ApplicationSupportPath
		{
			get { return m_rootPath; }
		}

		public override IConnectorProvider CreateLocalFileDatabase(string path, LocalFileDatabaseSettings settings)
		{
			return new SQLiteConnectorProvider(GetFullPath(path), settings.ValidateDatabase, settings.CreateDatabase);
		}

		public override string[] GetFiles(string path)
		{
			return Directory.GetFiles(GetFullPath(path));
		}

		public override bool CreateDirectory(string path)
		{
			Directory.CreateDirectory(GetFullPath(path));
			return true;
		}

		public override bool DirectoryExists(string path)
		{
			return Directory.Exists(GetFullPath(path));
		}

		public override bool FileExists(string path)
		{
			return File.Exists(GetFullPath(path));
		}

		public override void Move(string sourceFileName, string destFileName)
		{
			File.Move(GetFullPath(sourceFileName), GetFullPath(destFileName));
		}

		public override bool TryDeleteFile(string path)
		{
			var fullPath = GetFullPath(path);
			try
			{
				if (File.Exists(fullPath))
					File.Delete(fullPath);
				return true;
			}
			catch (IOException)
			{
				return false;
			}
		}

		// A relative path lies under the root; an absolute one stays as it is.
		string GetFullPath(string path)
		{
			return Path.Combine(m_rootPath, path);
		}

		readonly string m_rootPath;
	}
}
