/*
 * Reply object that carries the routing header and a transaction result, which is either
 * Successful or DataErrorsExist, with a Description of the outcome.
 */
namespace DRAVILIN.DTO.NAI
{
    /// <summary>
    /// The reply to Medscheme's authorisation request
    /// </summary>
    public class ResponseMessage
    {
        public RoutingHeader routingHeader { get; set; }
        public TransactionDetail transactionDetail { get; set; }
    }

    public class TransactionDetail
    {
        public MessageResponseTransactionDetailTransactionResponse Response { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// With no values set, Successful is 0 and DataErrorsExist is 1.
    /// </summary>
    public enum MessageResponseTransactionDetailTransactionResponse
    {
        Successful,
        DataErrorsExist
    }
}
