namespace Norvalin.JMS.Stomp
{
    /// <summary>
    /// No access modifier, so it is internal and implementable only within this assembly.
    /// </summary>
    interface IGenericMessageDeliveryListener
    {
        /// <summary>
        /// Called when a message is delivered to the JMS client
        /// </summary>
        void MessageDelivered();

        /// <summary>
        /// Called when a message is recovered and is delivered to the JMS client
        /// </summary>
        void MessageRecovered();
    }
}
