using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace IxroRa.Qvx.QvxLibrary.Services
{
    /// <summary>
    /// In-process cache; each instance keeps its own dictionaries, and keys are stored with the
    /// prefix in front.
    /// </summary>
    public class InMemoryCachingService : ICachingService
    {
        private string keyPrefix;
        private const string DEFAULT_KEY_PREFIX = "DefaultInMemKeyPrefix:";

        private ConcurrentDictionary<string, object> cachingDictionary = new ConcurrentDictionary<string, object>();
        private ConcurrentDictionary<string, Timer> timersDictionary = new ConcurrentDictionary<string, Timer>();

        public InMemoryCachingService(string keyPrefix = DEFAULT_KEY_PREFIX)
        {
            this.keyPrefix = keyPrefix;
        }

        #region ICachingService Members

        public string GetValue(string key)
        {
            string fullKey = this.GetFullKey(key);

            object value;
            // Any stored object is returned through ToString, so a counter reads back as its
            // decimal text.
            if (this.cachingDictionary.TryGetValue(fullKey, out value))
                return value.ToString();

            return null;
        }

        public void SaveValue(string key, string value, int lifetimeInSeconds = -1)
        {
            string fullKey = this.GetFullKey(key);

            // The InMemoryCachingService has no concept of "lifetime". In order to remove the key when the, so we add the key with a timer
            // to remove it after the timer expires.
            this.cachingDictionary[fullKey] = value;

            // A zero or negative lifetime keeps the entry until it is removed.
            if (lifetimeInSeconds > 0)
            {
                // Create a timer to remove the key when it expires
                this.AddTimer(fullKey, lifetimeInSeconds);
            }
        }

        public long IncrementValue(string key, long value = 1, int lifetimeInSeconds = -1)
        {
            string fullKey = this.GetFullKey(key);

            // The timer starts only when the key is created, so later increments keep the first
            // expiry. An existing value must be a long; one saved as a string makes the cast
            // throw.
            object retObj = this.cachingDictionary.AddOrUpdate(fullKey,
                // Values mapped to new keys start at the increment value.
                (k) =>
                  {
                        if (lifetimeInSeconds > 0)
                        {
                            // Create a timer to remove the key when it expires
                            this.AddTimer(k, lifetimeInSeconds);
                        }

                      return value;
                    },
                // Existing values are incremented by the given value.
                (k, currentObject) =>
                {
                    long currentValue = (long)currentObject;
                    return currentValue + value;
                });

            return (long)retObj;
        }

        public long GetLongValue(string key)
        {
            string fullKey = this.GetFullKey(key);

            object value;
            // Convert accepts both counters and numeric strings; a missing key reads as 0.
            if (this.cachingDictionary.TryGetValue(fullKey, out value))
                return Convert.ToInt64(value);

            return 0;
        }

        /// <summary>
        /// First fires after the lifetime, e.g. 30 s gives 30000 ms, then every 500 ms until the
        /// callback disposes it. Lifetimes above 2147483 seconds overflow the millisecond value.
        /// </summary>
        private void AddTimer(string fullKey, int lifetimeInSeconds)
        {
            // Create a timer to remove the key when it expires
            Timer timer = new Timer(this.OnCacheExpire, fullKey, lifetimeInSeconds * 1000, 500);

            Timer oldTimer;
            if (this.timersDictionary.TryRemove(fullKey, out oldTimer))
                oldTimer.Dispose();

            this.timersDictionary[fullKey] = timer;
        }

        /// <summary>
        /// The entry is removed only by the tick that takes this key's timer out of the map; later
        /// ticks find no timer and do nothing.
        /// </summary>
        private void OnCacheExpire(object state)
        {
            if (state == null)
                return;

            string key = state.ToString();

            Timer timer;
            // Remove the timer associated with this key
            if (this.timersDictionary.TryRemove(key, out timer))
            {
                timer.Dispose();

                // Remove the key from the caching dictionary
                object keyValue;
                this.cachingDictionary.TryRemove(key, out keyValue);
            }
        }

        public bool Remove(string key)
        {
            object value;
            string fullKey = this.GetFullKey(key);

            Timer timer;
            if (this.timersDictionary.TryRemove(fullKey, out timer))
                timer.Dispose();

            return this.cachingDictionary.TryRemove(fullKey, out value);
        }

        /// <summary>
        /// The cast throws if the stored object is not a T.
        /// </summary>
        public CachedResult<T> GetObject<T>(string key)
        {
            object value;
            string fullKey = this.GetFullKey(key);
            if (this.cachingDictionary.TryGetValue(fullKey, out value))
                return new CachedResult<T>((T)value);

            return CachedResult<T>.NONE;
        }

        public void SaveObject<T>(string key, T serializableObject, int lifetimeInSeconds = -1)
        {
            string fullKey = this.GetFullKey(key);

            this.cachingDictionary[fullKey] = serializableObject;

            // A zero or negative lifetime keeps the entry until it is removed.
            if (lifetimeInSeconds > 0)
            {
                // Create a timer to remove the key when it expires
                this.AddTimer(fullKey, lifetimeInSeconds);
            }
        }

        #endregion

        /// <summary>
        /// No separator is added: the default prefix and key "a" give "DefaultInMemKeyPrefix:a".
        /// </summary>
        private string GetFullKey(string key)
        {
            return this.keyPrefix + key;
        }
    }
}
