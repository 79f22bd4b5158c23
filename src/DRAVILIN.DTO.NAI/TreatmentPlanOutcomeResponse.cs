namespace DRAVILIN.DTO.NAI
{
    /// <summary>
    /// Discovery's outcome of a treatment plan that DRAVILIN sent
    /// </summary>
    public class TreatmentPlanOutcomeResponse
    {
        public string PartnerReferenceNumber { get; set; }
        public string B2BCorrelationID { get; set; }
        public string DhsReferenceNumber { get; set; }
        public TreatmentPlanOutcomeResponseStatus Status { get; set; }
    }

    public class TreatmentPlanOutcomeResponseStatus
    {
        /// <summary>
        /// 0 when the plan is approved
        /// </summary>
        public int StatusCode { get; set; }
    }
}
