using System;
using System.Collections;
using System.Collections.Generic;

namespace Norvalin.Chai
{
    /**
     * Compatibility class for ArrayDeque from Java java.util
     */

    [ChaiTranslationMap("cover")]
    public class ArrayDeque<T> : IKZDeque<T>
    {
        /// <summary>
        /// Adds at the tail while PollFirst takes index 0, giving first-in first-out order. Always
        /// returns true.
        /// </summary>
        public bool Add(T element)
        {
            wrappedList.Add(element);
            return true;
        }

        public bool Remove(T element)
        {
            return wrappedList.Remove(element);
        }

        public int Size()
        {
            return wrappedList.Count;
        }

        public bool IsEmpty()
        {
            return (Size() == 0);
        }

        public IEnumerator Iterator()
        {
            return wrappedList.GetEnumerator();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return wrappedList.GetEnumerator();
        }

        public bool Contains(T element)
        {
            return wrappedList.Contains(element);
        }

        public void Clear()
        {
            wrappedList.Clear();
        }

        public int IndexOf(T element)
        {
            return wrappedList.IndexOf(element);
        }

        public T Get(int index)
        {
            return wrappedList[index];
        }

        public T Poll()
        {
            return PollFirst();
        }
        public T PollFirst()
        {
            // An empty deque returns default(T) instead of throwing. For value types this cannot
            // be told apart from a stored default element.
            if (Size() == 0) return default(T);
            T value = GetFirst();
            // RemoveAt(0) shifts every remaining element down, so each poll costs time
            // proportional to Size().
            wrappedList.RemoveAt(0);
            return value;
        }

        public T GetFirst()
        {
            return Get(0);
        }

        /**
     * Retrieves and removes the head of this deque.  This method
     * differs from {@link #pollFirst pollFirst} only in that it throws an
     * exception if the retrieved head is null.
     *
     * @return the head of this deque
     * @throws ArgumentException if the retrieved head is null
     */
        public T RemoveFirst()
        {
            // PollFirst has already removed the head when this check runs. An empty deque and a
            // stored null head both throw, because both give null here.
            T e = PollFirst();
            if (e == null)
                throw new System.ArgumentException("No such element ");
            return e;
        }

        /// <summary>
        /// Returns the backing list itself, so changes made through it change the deque.
        /// </summary>
        public List<T> GetList()
        {
            return wrappedList;
        }
        private List<T> wrappedList = new List<T>();
    }
}
