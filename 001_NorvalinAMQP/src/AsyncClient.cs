using System.Collections.Generic;

namespace Norvalin.AMQP
{
    /// <summary>
    /// A FIFO queue of requests in front of a state machine. The request at the head is fed to
    /// the machine as its name + "Action"; once a rule takes it, it leaves the queue and its write
    /// runs. A request that no rule takes stays at the head until the machine moves on.
    /// </summary>
    internal class AsyncClient
    {
        internal StateMachine _stateMachine;
        internal object _waitingAction;

        private Queue<Action> _actions;
        private bool _processing;

        internal void InitAsyncClient()
        {
            _stateMachine = new StateMachine(this);
            _actions = new Queue<Action>();
            _waitingAction = new Action();
        }

        internal void _EnqueueAction(string actionName, AsyncAction func, object[] args, AmqpEventHandler continuation, AmqpEventHandler error)
        {
            Action action = new Action();
            action.actionName = actionName;
            action.func = func;
            action.args = args;
            action.continuation = continuation ?? NoOp;
            action.error = error ?? NoOp;
            lock (_stateMachine)
            {
                _actions.Enqueue(action);
                ProcessActions();
            }
        }

        private static void NoOp(object sender, AmqpEventArgs e)
        {
        }

        /// <summary>
        /// Called again from inside the machine's behaviours; that inner call returns at once and
        /// the outer loop goes on.
        /// </summary>
        internal void ProcessActions()
        {
            lock (_stateMachine)
            {
                if (_processing)
                {
                    return;
                }
                _processing = true;
                try
                {
                    while (_actions.Count > 0)
                    {
                        Action action = _actions.Peek();
                        if (action.actionName == "nowait")
                        {
                            // A no-wait request gets no reply, so its wait ends here with an empty
                            // waiting action. One whose request was never sent is dropped.
                            object waiting = _waitingAction;
                            _waitingAction = new Action();
                            if (!_stateMachine.FeedInput("nowaitAction", new AmqpFrame()))
                            {
                                _waitingAction = waiting;
                            }
                            _actions.Dequeue();
                            continue;
                        }
                        if (!_stateMachine.FeedInput(action.actionName + "Action", action))
                        {
                            break;
                        }
                        _actions.Dequeue();
                        if (action.func != null)
                        {
                            action.func(this, action.args);
                        }
                    }
                }
                finally
                {
                    _processing = false;
                }
            }
        }
    }
}
