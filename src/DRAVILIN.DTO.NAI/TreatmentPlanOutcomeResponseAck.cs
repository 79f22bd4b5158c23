namespace DRAVILIN.DTO.NAI
{
    /// <summary>
    /// The reply to Discovery's treatment plan outcome
    /// </summary>
    public class TreatmentPlanOutcomeResponseAck
    {
        public TreatmentPlanOutcomeResponseAckStatus Status { get; set; }
    }

    public class TreatmentPlanOutcomeResponseAckStatus
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }
}
