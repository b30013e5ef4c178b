namespace Norvalin.AMQP
{
    /// <summary>
    /// Untyped signature so any deferred call can be queued; the callee must cast context and args
    /// itself.
    /// </summary>
    internal delegate void AsyncAction(object context, object[] args);
}
