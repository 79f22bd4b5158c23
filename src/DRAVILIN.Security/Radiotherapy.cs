namespace DRAVILIN.Security
{
    using DRAVILIN.DTO;

    public class Radiotherapy
    {
        /// <summary>
        /// Records the scheme's decision on the motivation's radiotherapy treatment
        /// </summary>
        /// <returns>false when the motivation has no radiotherapy treatment</returns>
        public bool UpdateRadiotherapyTreatment(RadiotherapyTreatmentDTO treatment)
        {
            return Database.Execute("UPDATE radiotherapy_treatments SET approved = @p1, status_reason = @p2, start_date = @p3, end_date = @p4 WHERE motivation_id = @p0",
                treatment.MotivationId, treatment.Approved, treatment.StatusReason, treatment.StartDate, treatment.EndDate) > 0;
        }
    }
}
