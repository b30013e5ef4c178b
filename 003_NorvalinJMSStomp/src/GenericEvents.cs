namespace Norvalin.JMS.Stomp
{
    /// <summary>
    /// The gateway's CONNECTED.
    /// </summary>
    internal class GenericConnected
    {
    }

    /// <summary>
    /// The gateway's DISCONNECTED; keep-alive means the broker link dropped while the socket stays.
    /// </summary>
    internal class GenericDisconnected
    {
    }

    /// <summary>
    /// A temporary destination to CREATE.
    /// </summary>
    internal class GenericCreation
    {
        internal IGenericTemporaryDestination _destination;

        internal GenericCreation(IGenericTemporaryDestination destination)
        {
            _destination = destination;
        }
    }

    /// <summary>
    /// A temporary destination to DELETE.
    /// </summary>
    internal class GenericDeletion
    {
        internal IGenericTemporaryDestination _destination;

        internal GenericDeletion(IGenericTemporaryDestination destination)
        {
            _destination = destination;
        }
    }

    /// <summary>
    /// A durable subscription to remove.
    /// </summary>
    internal class GenericSubscriberDeletion
    {
        internal string _durableSubscriberName;

        internal GenericSubscriberDeletion(string durableSubscriberName)
        {
            _durableSubscriberName = durableSubscriberName;
        }
    }
}
