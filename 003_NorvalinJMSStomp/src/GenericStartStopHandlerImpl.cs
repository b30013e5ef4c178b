using Norvalin.Chai;

namespace Norvalin.JMS.Stomp
{
    /// <summary>
    /// Holds back incoming messages while the connection is stopped (as it is when made) and hands
    /// them on when it starts. Stop returns once no delivery is under way.
    /// </summary>
    internal class GenericStartStopHandlerImpl : GenericMessageProcessorAdapter, IGenericStartStopHandler
    {
        private bool _stopped = true;
        private IKZList<IGenericMessage> _held = new KZArrayList<IGenericMessage>();
        private IGenericStartStopListener _startStopListener;

        public bool IsStopped()
        {
            return _stopped;
        }

        public IGenericStartStopListener StartStopListener
        {
            set { _startStopListener = value; }
        }

        /// <summary>
        /// The outgoing listener is handed on to the next processor, which sends through it.
        /// </summary>
        public override IGenericMessageProcessorListener Listener
        {
            set
            {
                base.Listener = value;
                _nextProcessor.Listener = value;
            }
        }

        public override void ProcessMessage(IGenericMessage message)
        {
            lock (this)
            {
                if (_stopped)
                {
                    _held.Add(message);
                    return;
                }
                _nextProcessor.ProcessMessage(message);
            }
        }

        public override void ProcessStart()
        {
            lock (this)
            {
                _stopped = false;
                foreach (IGenericMessage message in _held)
                {
                    _nextProcessor.ProcessMessage(message);
                }
                _held.Clear();
            }
            _startStopListener.OnStart();
        }

        public override void ProcessStop()
        {
            lock (this)
            {
                _stopped = true;
            }
            _startStopListener.OnStop();
        }
    }
}
