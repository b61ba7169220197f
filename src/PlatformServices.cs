/*
 * Abstract file-system and local-database operations that each platform supplies. Instance
 * resolves the implementation from the MvvmCross container on first access and caches it. If no
 * implementation is registered, that access throws InvalidOperationException.
 */
using System;
using Sytato.Utility.Data;
using MvvmCross.Platform;

namespace Lorvinix.Mobile
{
	public abstract class PlatformServices
	{
		public abstract string ApplicationSupportPath { get; }
		public abstract IConnectorProvider CreateLocalFileDatabase(string path, LocalFileDatabaseSettings settings);
		public abstract string[] GetFiles(string path);
		public abstract bool CreateDirectory(string path);
		public abstract bool DirectoryExists(string path);
		public abstract bool FileExists(string path);
		public abstract void Move(string sourceFileName, string destFileName);
		public abstract bool TryDeleteFile(string path);

		public static PlatformServices Instance
		{
			get { return s_lazyPlatformServices.Value; }
		}

		/// <summary>
		/// A default Lazy is thread-safe and caches a thrown exception, so later accesses rethrow
		/// it even if a registration is added afterwards.
		/// </summary>
		private static readonly Lazy<PlatformServices> s_lazyPlatformServices = new Lazy<PlatformServices>(CreatePlatformServices);

		private static PlatformServices CreatePlatformServices()
		{
			if (Mvx.TryResolve<PlatformServices>(out var value) == false)
				throw new InvalidOperationException("Couldn't find an instance of PlatformServices");

			return value;
		}
	}
}
