/*
 * Declares a queue contract with put, timed poll, take, emptiness check and clear.
 */
namespace Norvalin.Chai
{
    public interface IBlockingQueue<T>
    {
        void Put(T item);
        T Poll(long timeout, TimeUnit unit);
        T Take();
        bool IsEmpty();
        void Clear();
    }
}
