using System;
using System.Collections.Concurrent;

namespace DriveExportLIB
{
    /// <summary>
    /// Objects kept for the whole run, such as the Google clients of each account
    /// </summary>
    internal static class MyCache
    {
        /// <summary>
        /// Lazy makes create run at most once per key, even when threads race in GetOrAdd.
        /// </summary>
        private static ConcurrentDictionary<string, Lazy<object>> _items = new ConcurrentDictionary<string, Lazy<object>>();

        public static void Reset()
        {
            _items.Clear();
        }

        public static T GetOrAdd<T>(string key, Func<T> create)
        {
            // A key reused with another type throws InvalidCastException. If create throws, the
            // Lazy keeps that exception for the key until Reset.
            return (T)_items.GetOrAdd(key, k => new Lazy<object>(() => create())).Value;
        }
    }
}
