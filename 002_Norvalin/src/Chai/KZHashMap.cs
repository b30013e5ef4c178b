/*
 * Map wrapping a Dictionary whose methods return default(V) instead of throwing when a key is null
 * or missing.
 */
using Norvalin.Chai;
using System.Collections;
using System.Collections.Generic;

namespace Norvalin.Chai
{
    [ChaiTranslationMap("cover")]
    public class KZHashMap<K, V> : IKZMap<K, V>
    {
        public bool ContainsKey(K key)
        {
            return dictionary.ContainsKey(key);
        }

        /// <summary>
        /// Returns the previous value, or default(V) for a new key. For example, Put("a",1) returns
        /// 0 for int values, and a second Put("a",2) returns 1.
        /// </summary>
        public V Put(K key, V value)
        {
            if (key == null)
            {
                return default(V);
            }

            if (!dictionary.ContainsKey(key))
            {
                dictionary.Add(key, value);
                return default(V);
            }
            else
            {
                V previous = dictionary[key];
                dictionary[key] = value;
                return previous;
            }
        }

        /// <summary>
        /// A missing key leaves ret at default(V), so a missing key and a stored default look the
        /// same.
        /// </summary>
        public V Get(K key)
        {
            if (key == null) return default(V);
            V ret = default(V);
            dictionary.TryGetValue(key, out ret);
            return ret;
        }

        public int Size()
        {
            return dictionary.Count;
        }

        public void Clear()
        {
            dictionary.Clear();
        }

        public V Remove(K key)
        {
            if (key == null) return default(V);
            V result = Get(key);
            dictionary.Remove(key);
            return result;
        }

        public Dictionary<K, V> GetDictionary()
        {
            return dictionary;
        }

        /// <summary>
        /// Dictionary.Keys is a live view, so it reflects later changes to the map.
        /// </summary>
        public ICollection<K> KeySet()
        {
            return dictionary.Keys;
        }

        public ICollection<V> Values()
        {
            return dictionary.Values;
        }

        private Dictionary<K, V> dictionary = new Dictionary<K, V>();
    }
}
