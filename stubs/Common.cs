// Stand-in for the maker's framework library Brarovo.Framework.Common (not served by any registry):
// only the members that the keyboard service calls, written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace Brarovo.Framework.Common
{
    /// <summary>A value pair with value equality, usable as a dictionary key.</summary>
    public sealed class Pair<TFirst, TSecond> : IEquatable<Pair<TFirst, TSecond>>
    {
        public Pair(TFirst first, TSecond second)
        {
            First = first;
            Second = second;
        }

        public TFirst First { get; }
        public TSecond Second { get; }

        public bool Equals(Pair<TFirst, TSecond> other) =>
            other != null && EqualityComparer<TFirst>.Default.Equals(First, other.First) &&
            EqualityComparer<TSecond>.Default.Equals(Second, other.Second);

        public override bool Equals(object obj) => Equals(obj as Pair<TFirst, TSecond>);

        public override int GetHashCode() =>
            EqualityComparer<TFirst>.Default.GetHashCode(First) * 397 ^ EqualityComparer<TSecond>.Default.GetHashCode(Second);
    }

    public static class Tuples
    {
        public static Pair<TFirst, TSecond> Pair<TFirst, TSecond>(TFirst first, TSecond second) => new Pair<TFirst, TSecond>(first, second);
    }

    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    /// <summary>An error whose message is shown to the user. It derives from ArgumentException so that
    /// the service's ValidateConfig, which drops readers whose filter throws ArgumentException, meets
    /// TrackFilterMatcher, which throws this for a bad mask or regex.</summary>
    public class BrarovoException : ArgumentException
    {
        public BrarovoException(string message) : base(message) { }
    }

    public sealed class LogFactory
    {
        public static LogFactory Instance { get; } = new LogFactory();

        public ILog GetLogger(Type type) => LogManager.GetLogger(type);
    }

    public static class Extensions
    {
        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> factory)
        {
            TValue value;
            if (!dictionary.TryGetValue(key, out value))
            {
                value = factory(key);
                dictionary.Add(key, value);
            }
            return value;
        }

        public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue value;
            return dictionary.TryGetValue(key, out value) ? value : default(TValue);
        }

        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

        public static string ToHexString(this byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("X2")));

        /// <summary>net48 lacks Enumerable.SkipLast.</summary>
        public static IEnumerable<T> SkipLast<T>(this IEnumerable<T> source, int count)
        {
            var list = source.ToList();
            return list.Take(Math.Max(0, list.Count - count));
        }
    }
}

namespace Brarovo.Framework.Common.Log
{
    public static class LogExtensions
    {
        public static void Trace(this ILog log, string message) =>
            log.Logger.Log(typeof(LogExtensions), log4net.Core.Level.Trace, message, null);
    }
}
