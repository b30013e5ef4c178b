using System.Collections.Generic;

namespace Norvalin.Chai
{
    public class KZHashSet<T> : IKZSet<T>
    {
        private HashSet<T> wrappedSet = new HashSet<T>();

        public bool Add(T element)
        {
            return wrappedSet.Add(element);
        }

        public bool Remove(T element)
        {
            return wrappedSet.Remove(element);
        }

        public bool Contains(T element)
        {
            return wrappedSet.Contains(element);
        }

        public void Clear()
        {
            wrappedSet.Clear();
        }

        public int Size()
        {
            return wrappedSet.Count;
        }

        public bool IsEmpty()
        {
            return wrappedSet.Count == 0;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return wrappedSet.GetEnumerator();
        }
    }
}
