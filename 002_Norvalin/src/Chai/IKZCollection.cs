/*
 * Declares collection contracts in layers. A set adds nothing to the base collection, a list adds
 * indexed get and search, and a deque adds reads and removals at the head.
 */
using System.Collections.Generic;

namespace Norvalin.Chai
{
    public interface IKZCollection<T>
    {
        bool Add(T element);
        bool Remove(T element);
        bool Contains(T element);
        void Clear();
        int Size();
        bool IsEmpty();
        IEnumerator<T> GetEnumerator();
    }

    public interface IKZSet<T> : IKZCollection<T>
    {
    }

    public interface IKZList<T> : IKZCollection<T>
    {
        T Get(int index);
        int IndexOf(T element);
    }

    public interface IKZDeque<T> : IKZList<T>
    {
        T Poll();
        T PollFirst();
        T GetFirst();
        T RemoveFirst();
    }
}
