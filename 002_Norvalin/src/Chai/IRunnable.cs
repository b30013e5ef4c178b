/*
 * Declares a one-method task contract and a latch contract with untimed and timed Await.
 */
namespace Norvalin.Chai
{
    public interface IRunnable
    {
        void Run();
    }

    public interface ILatch
    {
        void Latch();
        void Unlatch();
        void Await();
        void Await(long time);
    }
}
