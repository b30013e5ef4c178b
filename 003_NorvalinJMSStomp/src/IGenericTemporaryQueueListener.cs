/*
 * Receives notice when a generic temporary queue is created and when it is deleted.
 */
namespace Norvalin.JMS.Stomp
{
    internal interface IGenericTemporaryQueueListener
    {
        void TemporaryQueueCreated(IGenericTemporaryQueue temporaryQueue);
        void TemporaryQueueDeleted(IGenericTemporaryQueue temporaryQueue);
    }
}
