/*
 * Wraps a generic List<T> behind IKZList<T> and forwards each call to that single list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Norvalin.Chai
{
    [ChaiTranslationMap("cover")]
    public class Vector<T> : IKZList<T>
    {
        private System.Collections.Generic.List<T> wrappedList = new List<T>();

        /// <summary>
        /// Always returns true, because List&lt;T&gt;.Add accepts any element, duplicates and null
        /// included.
        /// </summary>
        public bool Add(T element)
        {
            wrappedList.Add(element);

            return true;
        }

        /// <summary>
        /// Removes only the first equal element and returns false when none is found.
        /// </summary>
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
            return Size() == 0;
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

        /// <summary>
        /// Throws ArgumentOutOfRangeException for an index below zero or not below Size().
        /// </summary>
        public T Get(int index)
        {
            return wrappedList[index];
        }

        /// <summary>
        /// Returns the wrapped list itself, so changes made through it show in this Vector.
        /// </summary>
        public List<T> GetList()
        {
            return wrappedList;
        }
    }
}
