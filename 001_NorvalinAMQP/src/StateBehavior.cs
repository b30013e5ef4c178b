/*
 * Declares the delegate signature that a state-machine state's behavior handler must match.
 */
namespace Norvalin.AMQP
{
    internal delegate void StateBehavior(object context, string input, object args, string stateName);
}
