namespace Norvalin.JMS.Stomp
{
    /// <summary>
    /// Marks a factory that a naming directory may store.
    /// </summary>
    public interface JndiReferenceable
    {
    }
}
