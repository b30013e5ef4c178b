using System.Collections;
using System.Collections.Generic;

namespace Norvalin.Chai {

	/// <summary>
	/// Encapsulates .NET List class and exposes the underlying
	/// List via the <see cref="GetList"/> method.
	/// This allows us to decorate the List class with the
	/// [ChaiTranslationMap("cover")] attribute because it doesn't
	/// look like we can decorate the generic List class directly.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	[ChaiTranslationMap("cover")]
	public class KZArrayList<T> : IKZList<T>
	{
		private List<T> wrappedList;

		public KZArrayList() {
			wrappedList = new List<T>();
		}

		/// <summary>
		/// Stores the given list itself, not a copy; changes on either side are shared.
		/// </summary>
		public KZArrayList(List<T> collection) {
			wrappedList = collection;
		}

		public bool Add(T element) {
			wrappedList.Add(element);
			// List.Add cannot refuse an element, so this is always true.
			return true;
		}

		public bool Remove(T element) {
			return wrappedList.Remove(element);
		}

		public int Size() {
			return wrappedList.Count;
		}

		public bool IsEmpty() {
			return Size() == 0;
		}

        /// <summary>
        /// Enumerators from List become invalid if the list changes while enumerating.
        /// </summary>
        public IEnumerator Iterator()
        {
            return wrappedList.GetEnumerator();
        }

        public System.Collections.Generic.IEnumerator<T> GetEnumerator()
        {
            return wrappedList.GetEnumerator();
        }

		public bool Contains(T element) {
			return wrappedList.Contains(element);
		}

		public void Clear() {
			wrappedList.Clear();
		}

		public int IndexOf(T element) {
			return wrappedList.IndexOf(element);
		}

		public T Get(int index) {
			// Throws ArgumentOutOfRangeException for an index outside 0..Size()-1.
			return wrappedList[index];
		}

		public List<T> GetList() {
			// Same instance the wrapper uses.
			return wrappedList;
		}
	}
}
