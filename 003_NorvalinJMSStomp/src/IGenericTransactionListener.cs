/*
 * Notified when a transaction's begin, commit and rollback are sent; commit and rollback also
 * carry a receipt ID.
 */
namespace Norvalin.JMS.Stomp
{
    internal interface IGenericTransactionListener
    {
        void BeginSent(string txnID);
        void CommitSent(string txnID, string receiptID);
        void RollbackSent(string txnID, string receiptID);
    }
}
