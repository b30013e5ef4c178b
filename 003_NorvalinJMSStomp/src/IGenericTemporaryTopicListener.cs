/*
 * Receives notice when a generic temporary topic is created and when it is deleted.
 */
namespace Norvalin.JMS.Stomp
{
    internal interface IGenericTemporaryTopicListener
    {
        void TemporaryTopicCreated(IGenericTemporaryTopic temporaryTopic);
        void TemporaryTopicDeleted(IGenericTemporaryTopic temporaryTopic);
    }
}
