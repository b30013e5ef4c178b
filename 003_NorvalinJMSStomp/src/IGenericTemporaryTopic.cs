/*
 * Combines the generic topic, temporary topic and temporary destination contracts, and redeclares
 * Delete with new.
 */
namespace Norvalin.JMS.Stomp
{
    internal interface IGenericTemporaryTopic : IGenericTopic, ITemporaryTopic, IGenericTemporaryDestination
    {
        new void Delete();
    }
}
