namespace DRAVILIN.Security
{
    using DRAVILIN.DTO;

    public class Chemotherapy
    {
        /// <summary>
        /// Records the scheme's decision on the motivation's chemotherapy part
        /// </summary>
        /// <returns>false when there is no such chemotherapy part</returns>
        public bool UpdateChemoPartTreatment(ChemoPartTreatmentDTO treatment)
        {
            return Database.Execute("UPDATE chemo_parts SET approved = @p1, status_reason = @p2, start_date = @p3, end_date = @p4 WHERE id = @p0",
                treatment.ChemoPartId, treatment.Approved, treatment.StatusReason, treatment.StartDate, treatment.EndDate) > 0;
        }
    }
}
