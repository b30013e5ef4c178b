/*
 * Adapts a generic enumerator to a has-more/next style of walking, sharing one cursor with any
 * code that also holds the enumerator.
 */
using System.Collections.Generic;

namespace Norvalin.Chai {
    /// <summary>
    /// Enumerates over elements of a wrapped enumerator
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class KZEnumeration<T> {
        private System.Collections.Generic.IEnumerator<T> _iter;

        public KZEnumeration(System.Collections.Generic.IEnumerator<T> iter) {
            _iter = iter;
        }

        /// <summary>
        /// Advances the cursor, so call it exactly once before each NextElement; a second call
        /// skips an element.
        /// </summary>
        public bool HasMoreElements() {
            return _iter.MoveNext();
        }

        public T NextElement() {
            return _iter.Current;
        }

        public System.Collections.Generic.IEnumerator<T> Enumerator {
            get { return _iter; }
        }
    }
}
