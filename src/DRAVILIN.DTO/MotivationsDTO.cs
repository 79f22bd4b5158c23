/*
 * Holds one motivation's treatment type and patient details, plus its practice's email and SMTP
 * settings. Motivations.GetMotivation fills it from a motivation row joined to its practice.
 */
namespace DRAVILIN.DTO
{
    using DRAVILIN.DTO.NAI.enumerators;

    /// <summary>
    /// A motivation with its patient and its practice
    /// </summary>
    public class MotivationsDTO
    {
        public TreatmentTypeEnum TypeOfTreatment { get; set; }
        public string PatientInitials { get; set; }
        public string PatientSurname { get; set; }
        public string PatientID { get; set; }
        public string PracticeEmail { get; set; }
        public bool PracticeUsePracticeSMTP { get; set; }
        public string PracticeSMTPHost { get; set; }
        /// <summary>
        /// This is 0 when the practice row stores no SMTP port.
        /// </summary>
        public int PracticeSMTPPort { get; set; }
        public string PracticeSMTPUsername { get; set; }
        public string PracticeSMTPPassword { get; set; }
    }
}
