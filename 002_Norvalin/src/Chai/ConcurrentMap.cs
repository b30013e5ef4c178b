namespace Norvalin.Chai
{
    /// <summary>
    /// Base of ConcurrentHashMap, which declares its own locked members.
    /// </summary>
    public class ConcurrentMap<K, V>
    {
    }
}
