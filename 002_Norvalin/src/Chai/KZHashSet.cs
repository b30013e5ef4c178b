using System.Collections.Generic;

namespace Norvalin.Chai
{
    /// <summary>
    /// A hash set that threads may share: each call holds the set's lock, and enumeration walks a
    /// copy, so an add or remove on another thread does not break a loop over it.
    /// </summary>
    public class KZHashSet<T> : IKZSet<T>
    {
        private HashSet<T> wrappedSet = new HashSet<T>();

        public bool Add(T element)
        {
            lock (wrappedSet) return wrappedSet.Add(element);
        }

        public bool Remove(T element)
        {
            lock (wrappedSet) return wrappedSet.Remove(element);
        }

        public bool Contains(T element)
        {
            lock (wrappedSet) return wrappedSet.Contains(element);
        }

        public void Clear()
        {
            lock (wrappedSet) wrappedSet.Clear();
        }

        public int Size()
        {
            lock (wrappedSet) return wrappedSet.Count;
        }

        public bool IsEmpty()
        {
            return Size() == 0;
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (wrappedSet) return new List<T>(wrappedSet).GetEnumerator();
        }
    }
}
