namespace DRAVILIN.DTO
{
    using System;

    /// <summary>
    /// The scheme's decision on a motivation's chemotherapy part
    /// </summary>
    public class ChemoPartTreatmentDTO
    {
        public int? ChemoPartId { get; set; }
        public bool Approved { get; set; }
        public string StatusReason { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }
}
