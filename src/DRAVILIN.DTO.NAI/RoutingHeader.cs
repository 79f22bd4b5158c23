namespace DRAVILIN.DTO.NAI
{
    using System;

    /// <summary>
    /// Routing header of Medscheme's request and of the reply to it
    /// </summary>
    public class RoutingHeader
    {
        public DateTime? TransactionTimestamp { get; set; }
        public string MedAidAdministrator { get; set; }
        public string MessageId { get; set; }
        public string MedAidEventNo { get; set; }
        public string MedschemeMessageId { get; set; }
        public string MedicalSchemeMessageId { get; set; }
        public string CallerReferenceNo { get; set; }
        public string TransactionType { get; set; }
    }
}
