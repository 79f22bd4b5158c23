namespace DRAVILIN.DTO
{
    using System;

    /// <summary>
    /// The scheme's decision on a motivation's radiotherapy treatment
    /// </summary>
    public class RadiotherapyTreatmentDTO
    {
        public int MotivationId { get; set; }
        public bool Approved { get; set; }
        public string StatusReason { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }
}
