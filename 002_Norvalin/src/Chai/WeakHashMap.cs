/*
 * Maps keys to values held only through WeakReference, so a stored value can be garbage collected
 * while its key stays in the dictionary. Put, Get and Remove treat a null key as a no-op that
 * returns default(V). Reading a value goes through the reference's Target, which is null once the
 * value has been collected.
 */
using System;
using System.Collections.Generic;

//***************************************************************************
//*                           Weak Hash Map
//***************************************************************************
//*  WARNING: Weak Hash Maps work on references. DO NOT store the return value of
//*  Get() as these WILL be garbage collected. If you NEED a weak reference
//*  WrappedReference provides a common mechanism.
//***************************************************************************
namespace Norvalin.Chai
{
    [ChaiTranslationMap("cover")]
    public class WeakHashMap<K, V>: IKZMap<K, V>
    {
        private Dictionary<K, WeakReference> dictionary = new Dictionary<K, WeakReference>();

        public bool ContainsKey(K key)
        {
            return dictionary.ContainsKey(key);
        }

        public V Put(K key, V value)
        {
            if (key == null)
            {
                return default(V);
            }

            try
            {
                // Add throws ArgumentException when the key already exists, which sends an update
                // into the catch block.
                dictionary.Add(key,new WeakReference(value));
            }
            catch (ArgumentException)
            {
                // The old entry is replaced and its current target is returned, which is null if
                // that value was already collected.
                WeakReference oldReference = dictionary[key];
                dictionary.Remove(key);
                dictionary.Add(key, new WeakReference(value));
                return (V) oldReference.Target;
            }

            return default(V);
        }

        public V Remove(K key)
        {
            if (key == null)
            {
                return default(V);
            }

            // Reading through Get first lets Remove return the old value, or default(V) for an
            // absent key.
            V e = Get(key);
            dictionary.Remove(key);

            return e;
        }

        public V Get(K key)
        {
            if (key == null)
            {
                return default(V);
            }

            V ret;
            try
            {
                // The indexer throws KeyNotFoundException for an absent key, and the catch turns
                // that into default(V).
                ret = (V) dictionary[key].Target;
            }
            catch (KeyNotFoundException)
            {
                ret = default(V);
            }

            return ret;
        }

        /// <summary>
        /// Counts every key, including those whose values have already been collected.
        /// </summary>
        public int Size()
        {
            return dictionary.Count;
        }

        public bool IsEmpty()
        {
            return Size() == 0;
        }

        public void Clear()
        {
            dictionary.Clear();
        }

        /// <summary>
        /// Returns the inner dictionary itself, so changes made through it affect this map.
        /// </summary>
        public Dictionary<K, WeakReference> GetDictionary()
        {
            return dictionary;
        }

        public ICollection<K> KeySet()
        {
            return dictionary.Keys;
        }

        public ICollection<V> Values()
        {
            List<V> values = new List<V>();
            foreach (WeakReference reference in dictionary.Values)
            {
                object target = reference.Target;
                // A collected target is added as default(V) instead of being cast, so the list
                // keeps one entry per key.
                values.Add(target == null ? default(V) : (V) target);
            }

            return values;
        }
    }
}
