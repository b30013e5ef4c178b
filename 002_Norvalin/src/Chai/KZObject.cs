using System.Threading;

namespace Norvalin.Chai
{
    /// <summary>
    /// Java's Object.wait/notifyAll; callers hold lock(this) around both.
    /// </summary>
    public class KZObject
    {
        public void Wait(int ms)
        {
            Monitor.Wait(this, ms);
        }

        public void NotifyAll()
        {
            Monitor.PulseAll(this);
        }
    }
}
