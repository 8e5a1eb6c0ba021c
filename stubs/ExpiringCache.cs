/*
 * A plain stand-in for the host, not the host. The in-memory cache behind bridge slots 6 to 8: write
 * with a lifetime in seconds, remove (returning the removed value), and read with a fallback. An entry
 * past its lifetime counts as absent and is dropped when next touched. The action's only writer passes
 * 300 seconds and removes its key itself when done.
 */
using System;
using System.Collections.Generic;

namespace Quicker.Host
{
    public sealed class ExpiringCache
    {
        sealed class Entry { public object Value; public DateTime ExpiresUtc; }

        readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        public void Write(string key, object value, int seconds)
        {
            if (key == null) throw new ArgumentNullException("key");
            lock (entries) entries[key] = new Entry { Value = value, ExpiresUtc = DateTime.UtcNow.AddSeconds(seconds) };
        }

        /// <summary>Returns the removed value, or null when the key was absent or expired.</summary>
        public object Remove(string key)
        {
            if (key == null) return null;
            lock (entries)
            {
                Entry entry = Live(key);
                if (entry == null) return null;
                entries.Remove(key);
                return entry.Value;
            }
        }

        /// <summary>Returns the stored value, or fallback when the key is absent or expired.</summary>
        public object Read(string key, object fallback)
        {
            if (key == null) return fallback;
            lock (entries)
            {
                Entry entry = Live(key);
                return entry == null ? fallback : entry.Value;
            }
        }

        // Caller holds the lock. Drops an expired entry and returns null for it.
        Entry Live(string key)
        {
            Entry entry;
            if (!entries.TryGetValue(key, out entry)) return null;
            if (entry.ExpiresUtc <= DateTime.UtcNow) { entries.Remove(key); return null; }
            return entry;
        }
    }
}
