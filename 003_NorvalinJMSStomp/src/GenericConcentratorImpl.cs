using Norvalin.Chai;

namespace Norvalin.JMS.Stomp
{
    /// <summary>
    /// Hands every incoming event to all sessions of the connection; each session takes the
    /// messages of its own subscriptions and the receipts it waits for. Sessions send through the
    /// concentrator's outgoing listener.
    /// </summary>
    internal class GenericConcentratorImpl : GenericBroadcastHandler, IGenericConcentrator
    {
        public static readonly IGenericConcentratorFactory FACTORY = new GenericConcentratorFactory();

        private readonly IKZSet<IGenericSession> _sessions = new KZHashSet<IGenericSession>();

        private class GenericConcentratorFactory : IGenericConcentratorFactory
        {
            public IGenericConcentrator CreateConcentrator()
            {
                return new GenericConcentratorImpl();
            }
        }

        public void AddSession(IGenericSession session)
        {
            session.Listener = _listener;
            _sessions.Add(session);
            AddProcessor(session);
        }

        public void RemoveSession(IGenericSession session)
        {
            RemoveProcessor(session);
            _sessions.Remove(session);
        }

        public void RemoveSubscriptionsForTemporaryDestination()
        {
            foreach (IGenericSession session in _sessions)
            {
                session.RemoveSubscriptionsForTemporaryDestination();
            }
        }

        public void FaultPendingAcknowledgements()
        {
            foreach (IGenericSession session in _sessions)
            {
                session.FaultPendingAcknowledgements();
            }
        }
    }
}
