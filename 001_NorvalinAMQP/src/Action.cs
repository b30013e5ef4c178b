namespace Norvalin.AMQP
{
    /// <summary>
    /// Untyped signature so any deferred call can be queued; the callee must cast context and args
    /// itself.
    /// </summary>
    internal delegate void AsyncAction(object context, object[] args);

    /// <summary>
    /// A queued request: its name (fed to the state machine as name + "Action"), the write to run
    /// once the machine accepts it, and the callbacks for its reply.
    /// </summary>
    internal class Action
    {
        internal string actionName;
        internal AsyncAction func;
        internal object[] args;
        internal AmqpEventHandler continuation;
        internal AmqpEventHandler error;
    }
}
