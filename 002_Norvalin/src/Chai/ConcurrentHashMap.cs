/*
 * Map that forwards to a private KZHashMap and serializes PutIfAbsent, Get, Clear, KeySet, Put,
 * Remove and Values by locking on the instance itself. Put and PutIfAbsent reject null values, and
 * Remove rejects null keys. Because a stored value is therefore never null through these methods,
 * a null result from Get can mean the key is absent.
 */
using System.Collections.Generic;

namespace Norvalin.Chai
{
    /**
 * Compatibility class for ConcurrentHashMap from Java java.util.concurrent
 */
    public class ConcurrentHashMap<K, V> : ConcurrentMap<K, V>
    {
        /// <summary>
        /// Returns the value already present if there is one, otherwise stores val and returns the
        /// result of Put, which is default(V) for a new key.
        /// </summary>
        public new V PutIfAbsent(K key, V val)
        {
            if (val == null) throw new System.ArgumentNullException("value was null");

            V result;
            // The lookup and the insert share one lock, so no other locked call can insert between
            // them. The inner Get re-enters the same monitor, which C# locks allow.
            lock (this)
            {
                result = Get(key);
                if (result == null)
                {
                    // A null key is not stored here: KZHashMap.Put ignores it and returns
                    // default(V), so PutIfAbsent also returns default(V).
                    result = internalMap.Put(key, val); // this === dictionary[key] = value
                }
            }
            return result;
        }

        public new V Get(K key)
        {
            V value = default(V);
            lock (this)
            {
                value = internalMap.Get(key);
            }
            return value;
        }

        public int Size()
        {
            return internalMap.Size();
        }

        public void Clear()
        {
            lock (this)
            {
                internalMap.Clear();
            }
        }

        public System.Collections.Generic.Dictionary<K, V> GetDictionary()
        {
            return internalMap.GetDictionary();
        }

        public ICollection<K> KeySet()
        {
            ICollection<K> result = null;
            lock (this)
            {
                result = internalMap.KeySet();
            }
            return result;
        }

        public new V Put(K key, V val)
        {
            if (val == null) throw new System.ArgumentNullException("value was null");

            V result;
            lock (this)
            {
                result = internalMap.Put(key, val); // this === dictionary[key] = value
            }
            return result;
        }

        /// <summary>
        /// Returns the value that was removed, or default(V) when the key was absent. Get runs
        /// inside the lock so that the returned value and the removal refer to the same entry.
        /// </summary>
        public new V Remove(K key)
        {
            if (key == null) throw new System.ArgumentNullException("key was null");

            V result;
            lock (this)
            {
                result = Get(key);
                internalMap.Remove(key);
            }
            return result;
        }

        /// <summary>
        /// Returns a copy taken under this map's lock, so it may be enumerated while others change
        /// the map.
        /// </summary>
        public ICollection<V> Values()
        {
            lock (this)
            {
                return new List<V>(internalMap.Values());
            }
        }

        /// <summary>
        /// Every operation of this map delegates to this instance.
        /// </summary>
        private KZHashMap<K, V> internalMap = new KZHashMap<K, V>();
    }
}
