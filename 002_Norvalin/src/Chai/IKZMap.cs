/*
 * Declares a map contract with key lookup, put, get, remove, size, clear, and views of the keys
 * and values.
 */
using System.Collections.Generic;

namespace Norvalin.Chai
{
    public interface IKZMap<K, V>
    {
        bool ContainsKey(K key);
        V Put(K key, V value);
        V Get(K key);
        V Remove(K key);
        int Size();
        void Clear();
        ICollection<K> KeySet();
        ICollection<V> Values();
    }
}
