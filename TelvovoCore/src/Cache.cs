/*
 * Keeps a process-wide key/value store, guarded by a lock on its dictionary, in which each entry
 * expires thirty minutes after it was added or replaced. Add overwrites an existing key with a
 * fresh entry, which restarts its expiry. Get returns null for a missing or expired key, and it
 * removes an expired entry on the lookup that finds it.
 */
using System;
using System.Collections.Generic;

namespace Telvovo.Core
{
    public static class Cache
    {
        private static Dictionary<string, CacheItem> _cacheItems = new Dictionary<string, CacheItem>();

        public static void Add(string key, object value)
        {
            lock(_cacheItems)
            {
                if (_cacheItems.ContainsKey(key))
                    _cacheItems[key] = new CacheItem(key, value);
                else
                    _cacheItems.Add(key, new CacheItem(key, value));
            }
        }

        public static object Get(string key)
        {
            object result = null;

            lock(_cacheItems)
            {                
                if(_cacheItems.ContainsKey(key))
                {
                    CacheItem item = _cacheItems[key];
                    // Expired entries are removed only here, so an entry that is never read again
                    // stays in the dictionary.
                    if (item.IsExpired)
                        _cacheItems.Remove(key);
                    else
                        result = item.Item;                        
                }
            }

            return result;
        }

        private class CacheItem
        {
            private string _key = string.Empty;
            private object _item = null;
            /// <summary>
            /// Set when the entry is built. For example, a value added at 10:00 reads as expired
            /// from just after 10:30.
            /// </summary>
            private DateTime _expireTime = DateTime.Now.AddMinutes(30);

            public object Item
            {
                get { return _item; }
                set { _item = value; }
            }

            public bool IsExpired
            {
                get
                {
                    return _expireTime < DateTime.Now;
                }
            }

            public CacheItem(string key, object item)
            {
                _key = key;
                _item = item;
            }
        }
    }
}
