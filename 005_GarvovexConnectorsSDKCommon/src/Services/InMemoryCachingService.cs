/*
 * Keeps cache entries in a process-local dictionary, with keys namespaced by a two-part prefix,
 * and expires them with one System.Threading.Timer per key. Strings and objects share that
 * dictionary, so either getter can read what either saver stored. Public methods build the full
 * key, then take syncRoot; timer callbacks take the same lock.
 */
using Autofac.Features.AttributeFilters;
using Garvovex.Connectors.SDK.Common.Metadata;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Garvovex.Connectors.SDK.Common.Services
{
    public class InMemoryCachingService : ICachingService
    {
        private string keyPrefix;
        /// <summary>
        /// Maps prefixed full keys to stored strings or objects; an entry without a timer stays
        /// until removed.
        /// </summary>
        private Dictionary<string, object> cachingDictionary = new Dictionary<string, object>();

        /// <summary>
        /// Holds at most one live timer per full key; a later timed save disposes and replaces the
        /// earlier one.
        /// </summary>
        private Dictionary<string, Timer> timersDictionary = new Dictionary<string, Timer>();

        private readonly object syncRoot = new object();

        public InMemoryCachingService([KeyFilter("ConnectorMetadata")]ConnectorMetadata connectorMetadata)
            : this(connectorMetadata.Id)
        {
        }

        public InMemoryCachingService(string connectorId)
            : this("connector", connectorId)
        {
        }

        public InMemoryCachingService(string keyPrefix1, string keyPrefix2)
        {
            // For example, connector id 42 gives the prefix "connector:42:", so the key "token" is
            // stored as "connector:42:token".
            this.keyPrefix = keyPrefix1 + ":" + keyPrefix2 + ":";
        }

        public string GetValue(string key)
        {
            var fullKey = this.GetFullKey(key);
            lock (this.syncRoot)
            {
                if (!this.cachingDictionary.ContainsKey(fullKey))
                {
                    return null;
                }

                // Reads back through ToString, so an object saved with SaveObject returns its
                // string form.
                return this.cachingDictionary[fullKey].ToString();
            }
        }

        public void SaveValue(string key, string value, int lifetimeInSeconds = -1)
        {
            var fullKey = this.GetFullKey(key);
            lock (this.syncRoot)
            {
                this.cachingDictionary[fullKey] = value;
                // A lifetime of zero or less adds no timer but leaves any earlier timer for the
                // key in place, so the entry can still expire.
                if (lifetimeInSeconds > 0)
                {
                    this.AddTimer(fullKey, lifetimeInSeconds);
                }
            }
        }

        private string GetFullKey(string key)
        {
            // Keys that already carry the prefix are kept as they are, so passing a full key back
            // in does not double the prefix.
            return key.StartsWith(this.keyPrefix) ? key : (this.keyPrefix + key);
        }

        private void AddTimer(string key, int lifetimeInSeconds)
        {
            Timer existingTimer;
            if (this.timersDictionary.TryGetValue(key, out existingTimer))
            {
                existingTimer.Dispose();
            }

            // The first callback comes after lifetimeInSeconds*1000 ms, so 30 s gives 30000 ms;
            // the 500 ms period repeats the callback until it disposes the timer.
            var timer = new Timer(this.OnCacheExpire, key, lifetimeInSeconds * 1000, 500);

            this.timersDictionary[key] = timer;
        }

        private void OnCacheExpire(object state)
        {
            if (state == null)
            {
                return;
            }

            var key = state.ToString();
            // Remove calls this while it already holds syncRoot; the lock is re-entrant for the
            // same thread, so this does not block.
            lock (this.syncRoot)
            {
                if (this.timersDictionary.ContainsKey(key))
                {
                    this.timersDictionary[key].Dispose();
                    this.timersDictionary.Remove(key);
                }

                if (this.cachingDictionary.ContainsKey(key))
                {
                    this.cachingDictionary.Remove(key);
                }
            }
        }

        public bool Remove(string key)
        {
            var fullKey = this.GetFullKey(key);
            lock (this.syncRoot)
            {
                if (!this.cachingDictionary.ContainsKey(fullKey))
                {
                    return false;
                }

                // Removing by hand stops the key's timer and removes the entry, as expiry does.
                this.OnCacheExpire(fullKey);
                return true;
            }
        }

        public CachedResult<T> GetObject<T>(string key)
        {
            var fullKey = this.GetFullKey(key);
            lock (this.syncRoot)
            {
                if (!this.cachingDictionary.ContainsKey(fullKey))
                {
                    return CachedResult<T>.NONE;
                }

                // The stored object is cast straight to T, so T must match what was saved or the
                // cast throws.
                return new CachedResult<T>((T)this.cachingDictionary[fullKey]);
            }
        }

        public void SaveObject<T>(string key, T serializableObject, int lifetimeInSeconds = -1)
        {
            var fullKey = this.GetFullKey(key);
            lock (this.syncRoot)
            {
                this.cachingDictionary[fullKey] = serializableObject;
                if (lifetimeInSeconds > 0)
                {
                    this.AddTimer(fullKey, lifetimeInSeconds);
                }
            }
        }
    }
}
