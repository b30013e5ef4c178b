/*
 * Adds the topic's name to the generic destination and topic contracts.
 */
namespace Norvalin.JMS.Stomp
{
    internal interface IGenericTopic : IGenericDestination, ITopic
    {
        string TopicName { get; }
    }
}
