/*
 * Maps destinations to and from their STOMP wire names and bases equality and hashing on that
 * name, so any two destinations with the same wire name are equal. Temporary destinations made
 * here start valid and hand Delete to their listener, which clears _valid and sends the deletion.
 * The metadata class reports fixed JMS 1.1 values plus the assembly version.
 */
namespace Norvalin.JMS.Stomp
{
    /// <summary>
    /// A destination named by Name. On the wire a queue Q is /queue/Q, a topic T /topic/T, and
    /// temporary ones /temp-queue/N and /temp-topic/N.
    /// </summary>
    internal abstract class GenericDestinationImpl : IGenericDestination
    {
        public abstract string Name { get; }

        public override string ToString()
        {
            return WireName(this);
        }

        internal static string WireName(IDestination destination)
        {
            IGenericDestination generic = (IGenericDestination)destination;
            // Temporary kinds are tested first because a temporary queue is also a
            // GenericQueueImpl; testing the queue case first would give it the /queue/ prefix.
            if (destination is IGenericTemporaryQueue || destination is GenericRemoteTemporaryQueueImpl)
            {
                return "/temp-queue/" + generic.Name;
            }
            if (destination is IGenericTemporaryTopic || destination is GenericRemoteTemporaryTopicImpl)
            {
                return "/temp-topic/" + generic.Name;
            }
            // Anything that is neither temporary nor an IGenericQueue is written as a topic.
            return (destination is IGenericQueue ? "/queue/" : "/topic/") + generic.Name;
        }

        /// <summary>
        /// The destination a wire name stands for; a temporary one made by another connection
        /// comes back as its remote form. Null for null.
        /// </summary>
        internal static IGenericDestination FromWireName(string name)
        {
            if (name == null)
            {
                return null;
            }
            // The search starts at index 1 to skip the leading slash. For "/queue/orders", slash
            // is 6, kind is "/queue/" and bare is "orders"; further slashes stay in bare. With no
            // second slash, slash is -1, kind is empty and the default case throws.
            int slash = name.IndexOf('/', 1);
            string kind = name.Substring(0, slash + 1);
            string bare = name.Substring(slash + 1);
            switch (kind)
            {
                case "/queue/":
                    return new GenericQueueImpl(bare);
                case "/topic/":
                    return new GenericTopicImpl(bare);
                // The wire name does not say which connection made a temporary destination, so it
                // always comes back in its remote form; by wire-name equality it still equals a
                // local one with the same name.
                case "/temp-queue/":
                    return new GenericRemoteTemporaryQueueImpl(bare);
                case "/temp-topic/":
                    return new GenericRemoteTemporaryTopicImpl(bare);
                default:
                    throw new InvalidDestinationException("Unknown destination " + name);
            }
        }

        public override bool Equals(object other)
        {
            // A queue and a topic with the same Name differ because their prefixes differ.
            return other is IGenericDestination && WireName(this).Equals(WireName((IDestination)other));
        }

        public override int GetHashCode()
        {
            return WireName(this).GetHashCode();
        }
    }

    /// <summary>
    /// A temporary queue of this connection: valid until deleted or the connection drops.
    /// </summary>
    internal class GenericTemporaryQueueImpl : GenericQueueImpl, IGenericTemporaryQueue
    {
        private readonly IGenericTemporaryQueueListener _listener;
        /// <summary>
        /// Cleared by the session when the destination is deleted or the connection drops or is
        /// interrupted.
        /// </summary>
        internal bool _valid = true;

        internal GenericTemporaryQueueImpl(string name, IGenericTemporaryQueueListener listener) : base(name)
        {
            _listener = listener;
        }

        public bool IsValid()
        {
            return _valid;
        }

        public void Delete()
        {
            // The queue does not change its own state; the listener, the owning session,
            // invalidates it and waits for the gateway to confirm the DELETE.
            _listener.TemporaryQueueDeleted(this);
        }
    }

    internal class GenericTemporaryTopicImpl : GenericTopicImpl, IGenericTemporaryTopic
    {
        private readonly IGenericTemporaryTopicListener _listener;
        internal bool _valid = true;

        internal GenericTemporaryTopicImpl(string name, IGenericTemporaryTopicListener listener) : base(name)
        {
            _listener = listener;
        }

        public bool IsValid()
        {
            return _valid;
        }

        public void Delete()
        {
            // Like the queue form, deletion and invalidation are left to the listener.
            _listener.TemporaryTopicDeleted(this);
        }
    }

    internal class GenericConnectionMetaData : IConnectionMetaData
    {
        public string JMSVersion { get { return "1.1"; } }
        public int JMSMajorVersion { get { return 1; } }
        public int JMSMinorVersion { get { return 1; } }
        public string JMSProviderName { get { return "Norvalin JMS over STOMP"; } }
        /// <summary>
        /// Read from the assembly at each call, so it follows whatever version the built assembly
        /// carries.
        /// </summary>
        public string ProviderVersion { get { return typeof(GenericConnectionMetaData).Assembly.GetName().Version.ToString(); } }
    }
}
