/*
 * Replaces MvvmCross (no version is served): the type-keyed singleton registry, the application
 * base class and the lifetime events that src uses.
 */
using System;
using System.Collections.Generic;

namespace MvvmCross.Platform
{
	/// <summary>
	/// Singletons keyed by the type they are registered as.
	/// </summary>
	public static class Mvx
	{
		public static void RegisterSingleton<TInterface>(TInterface instance)
			where TInterface : class
		{
			lock (s_lock)
				s_singletons[typeof(TInterface)] = new Lazy<object>(() => instance);
		}

		/// <summary>
		/// Registers a factory that runs once, at the first Resolve.
		/// </summary>
		public static void RegisterSingleton<TInterface>(Func<TInterface> constructor)
			where TInterface : class
		{
			lock (s_lock)
				s_singletons[typeof(TInterface)] = new Lazy<object>(constructor);
		}

		public static TInterface Resolve<TInterface>()
			where TInterface : class
		{
			TInterface resolved;
			if (!TryResolve(out resolved))
				throw new InvalidOperationException("No singleton is registered for " + typeof(TInterface).FullName + ".");
			return resolved;
		}

		public static bool TryResolve<TInterface>(out TInterface resolved)
			where TInterface : class
		{
			Lazy<object> singleton;
			lock (s_lock)
				s_singletons.TryGetValue(typeof(TInterface), out singleton);
			resolved = (TInterface) singleton?.Value;
			return singleton != null;
		}

		static readonly object s_lock = new object();
		static readonly Dictionary<Type, Lazy<object>> s_singletons = new Dictionary<Type, Lazy<object>>();
	}
}

namespace MvvmCross.Core.ViewModels
{
	public abstract class MvxApplication
	{
		public virtual void Initialize()
		{
		}
	}
}

namespace MvvmCross.Core.Platform
{
	public interface IMvxLifetime
	{
		event EventHandler<MvxLifetimeEventArgs> LifetimeChanged;
	}

	public class MvxLifetimeEventArgs : EventArgs
	{
		public MvxLifetimeEventArgs(MvxLifetimeEvent lifetimeEvent)
		{
			LifetimeEvent = lifetimeEvent;
		}

		public MvxLifetimeEvent LifetimeEvent { get; }
	}

	public enum MvxLifetimeEvent
	{
		Launching,
		ActivatedFromMemory,
		ActivatedFromDisk,
		Deactivated,
		Closing,
	}
}
