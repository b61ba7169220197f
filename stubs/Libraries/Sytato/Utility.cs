/*
 * Replaces the Sytato.Utility library (root namespace): only the members that src calls, written
 * from those callers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Sytato.Utility
{
	/// <summary>
	/// Runs an action when disposed.
	/// </summary>
	public sealed class Scope : IDisposable
	{
		public static Scope Create(Action dispose)
		{
			return new Scope(dispose);
		}

		public void Dispose()
		{
			var dispose = m_dispose;
			m_dispose = null;
			dispose?.Invoke();
		}

		private Scope(Action dispose)
		{
			m_dispose = dispose;
		}

		Action m_dispose;
	}

	public static class DisposableUtility
	{
		/// <summary>
		/// Disposes the object, if any, and clears the reference.
		/// </summary>
		public static void Dispose<T>(ref T obj)
			where T : class, IDisposable
		{
			var disposable = obj;
			obj = null;
			disposable?.Dispose();
		}
	}

	public class GenericEventArgs<T> : EventArgs
	{
		public GenericEventArgs(T value)
		{
			Value = value;
		}

		public T Value { get; }
	}

	public static class EventHandlerUtility
	{
		public static void Raise(this EventHandler handler, object sender)
		{
			handler?.Invoke(sender, EventArgs.Empty);
		}

		public static void Raise<T>(this EventHandler<GenericEventArgs<T>> handler, object sender, T value)
		{
			handler?.Invoke(sender, new GenericEventArgs<T>(value));
		}
	}

	/// <summary>
	/// Describes an event by the actions that add and remove its handlers.
	/// </summary>
	public sealed class EventInfo<TSource, THandler>
	{
		public EventInfo(Action<TSource, THandler> addHandler, Action<TSource, THandler> removeHandler)
		{
			m_addHandler = addHandler;
			m_removeHandler = removeHandler;
		}

		readonly Action<TSource, THandler> m_addHandler;
		readonly Action<TSource, THandler> m_removeHandler;
	}

	public static class StringUtility
	{
		public static string FormatInvariant(string format, params object[] args)
		{
			return string.Format(CultureInfo.InvariantCulture, format, args);
		}

		public static int Compare(string left, string right, bool ignoreCase, CultureInfo culture)
		{
			return string.Compare(left, right, ignoreCase, culture);
		}

		public static bool IsNullOrEmpty(string value)
		{
			return string.IsNullOrEmpty(value);
		}

		public static string Join(this IEnumerable<string> values, string separator)
		{
			return string.Join(separator, values);
		}
	}

	public static class EnumerableUtility
	{
		public static bool IsNullOrEmpty<T>(IEnumerable<T> sequence)
		{
			return sequence == null || !sequence.Any();
		}

		public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> sequence)
		{
			return sequence ?? Enumerable.Empty<T>();
		}
	}

	public static class Verify
	{
		public static void IsNotNull(object value)
		{
			if (value == null)
				throw new ArgumentNullException(nameof(value));
		}
	}

	public static class DateTimeUtility
	{
		public static string ToIso8601(DateTime value)
		{
			return value.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", CultureInfo.InvariantCulture);
		}
	}

	public static class VersionUtility
	{
		public static string ToInvariantString(Version version)
		{
			return version.ToString();
		}
	}

	public static class TypeUtility
	{
		public static Assembly GetAssembly(Type type)
		{
			return type.GetTypeInfo().Assembly;
		}
	}

	public static class ConfigurationUtility
	{
		/// <summary>
		/// Reads the URI from the environment variable named by the key.
		/// </summary>
		public static Uri GetUri(string key)
		{
			var value = Environment.GetEnvironmentVariable(key);
			if (string.IsNullOrEmpty(value))
				throw new InvalidOperationException("The configuration value " + key + " is not set.");
			return new Uri(value, UriKind.Absolute);
		}
	}

	public interface IServiceEndpointProvider
	{
		Uri GetUri(string endpointName, string relativePath);
	}
}

namespace Sytato.Utility.IfNotNull
{
	public static class IfNotNullUtility
	{
		public static TResult IfNotNull<T, TResult>(this T value, Func<T, TResult> getResult)
			where T : class
		{
			return value == null ? default(TResult) : getResult(value);
		}
	}
}

namespace Sytato.Utility.Invariant
{
	public static class InvariantConvert
	{
		public static string ToInvariantString(this int value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}
	}
}
