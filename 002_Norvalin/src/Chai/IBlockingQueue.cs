namespace Norvalin.Chai
{
    public interface IBlockingQueue<T>
    {
        bool Add(T item);
        void Put(T item);
        bool Offer(T item, long timeout, TimeUnit unit);
        T Poll(long timeout, TimeUnit unit);
        T Take();
        bool IsEmpty();
        void Clear();
        int Count { get; }
    }
}
