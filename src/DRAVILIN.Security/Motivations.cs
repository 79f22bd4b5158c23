/*
 * Loads one motivation joined to its practice. The result gives the treatment type, the patient
 * details, and the practice's email and SMTP settings.
 */
namespace DRAVILIN.Security
{
    using System.Linq;
    using DRAVILIN.DTO;
    using DRAVILIN.DTO.NAI.enumerators;

    public class Motivations
    {
        public Motivations(bool debug)
        {
        }

        /// <returns>The motivation with its patient and its practice, or null when the motivation is no longer in the system</returns>
        public MotivationsDTO GetMotivation(int motivationId, int? chemoPartId, string user)
        {
            // Because of the inner join, a motivation whose practice row is missing also returns
            // null. type_of_treatment is cast by number: 0 is Chemotherapy, 1 is Radiotherapy and
            // 2 is Managed. Nullable text columns are read with as string, so NULL becomes null. A
            // NULL email makes GetString throw, and a NULL port becomes 0.
            return Database.Query(
                "SELECT m.type_of_treatment, m.patient_initials, m.patient_surname, m.patient_id, p.email, p.use_practice_smtp, p.smtp_host, p.smtp_port, p.smtp_username, p.smtp_password " +
                "FROM motivations m JOIN practices p ON p.id = m.practice_id WHERE m.id = @p0",
                r => new MotivationsDTO
                {
                    TypeOfTreatment = (TreatmentTypeEnum)r.GetInt32(0),
                    PatientInitials = r[1] as string,
                    PatientSurname = r[2] as string,
                    PatientID = r[3] as string,
                    PracticeEmail = r.GetString(4),
                    PracticeUsePracticeSMTP = r.GetBoolean(5),
                    PracticeSMTPHost = r[6] as string,
                    PracticeSMTPPort = r[7] as int? ?? 0,
                    PracticeSMTPUsername = r[8] as string,
                    PracticeSMTPPassword = r[9] as string
                }, motivationId).FirstOrDefault();
        }
    }
}
