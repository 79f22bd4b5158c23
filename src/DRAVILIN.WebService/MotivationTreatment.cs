/*
 * Turns a scheme's decision into a stored outcome for a chemotherapy part or a radiotherapy
 * treatment, then writes that outcome to the message log and the audit trail. Two message shapes
 * feed it: AuthorisationRequest, which carries a status, a reason and dates, and
 * TreatmentPlanOutcomeResponse, which carries only a status code. Each public method builds a
 * treatment DTO, runs the update, and passes the result to Recorded, which logs only when a row
 * changed.
 */
namespace DRAVILIN.WebService
{
    using System;
    using DTO;
    using DTO.NAI;
    using DTO.NAI.enumerators;
    using Global.Extensions;
    using Security;

    /// <summary>
    /// Records a scheme's decision on the treatment that an authorisation was asked for
    /// </summary>
    public class MotivationTreatment
    {
        /// <summary>
        /// This prefix is stripped from the message id before the rest is parsed as the log's
        /// integer message id.
        /// </summary>
        private readonly string _messageIdPrefix = "DRAVILIN-";

        public bool UpdateChemotherapyTreatment(AuthorisationRequest data, ResponseMessage response, MessageLogs messageLogs, AuditTrails auditTrail, NewAuthorizationsDTO newAuthDTO)
        {
            // ChemoPartId comes from the stored authorisation. When it is null, the update's WHERE
            // id = NULL matches nothing, so the method returns false.
            ChemoPartTreatmentDTO treatment = new ChemoPartTreatmentDTO
            {
                ChemoPartId = newAuthDTO.ChemoPartId,
                Approved = data.EventInformation.Status == ParStatusEnum.Approved,
                StatusReason = data.EventInformation.StatusReason,
                StartDate = data.EventInformation.StartDate,
                EndDate = data.EventInformation.EndDate
            };

            return Recorded(new Chemotherapy().UpdateChemoPartTreatment(treatment), "chemotherapy", treatment.Approved, data.RoutingHeader.MessageId, messageLogs, auditTrail, newAuthDTO);
        }

        public bool UpdateRadiotherapyTreatment(AuthorisationRequest data, ResponseMessage response, MessageLogs messageLogs, AuditTrails auditTrail, NewAuthorizationsDTO newAuthDTO)
        {
            RadiotherapyTreatmentDTO treatment = new RadiotherapyTreatmentDTO
            {
                MotivationId = newAuthDTO.MotivationId,
                Approved = data.EventInformation.Status == ParStatusEnum.Approved,
                StatusReason = data.EventInformation.StatusReason,
                StartDate = data.EventInformation.StartDate,
                EndDate = data.EventInformation.EndDate
            };

            return Recorded(new Radiotherapy().UpdateRadiotherapyTreatment(treatment), "radiotherapy", treatment.Approved, data.RoutingHeader.MessageId, messageLogs, auditTrail, newAuthDTO);
        }

        public bool UpdateChemotherapyTreatmentDiscovery(TreatmentPlanOutcomeResponse data, TreatmentPlanOutcomeResponseAck response, MessageLogs messageLogs, AuditTrails auditTrail, NewAuthorizationsDTO newAuthDTO)
        {
            // A status code of 0 means approved and any other code means declined. The reason and
            // dates stay null, so the update writes NULL over any stored values.
            ChemoPartTreatmentDTO treatment = new ChemoPartTreatmentDTO { ChemoPartId = newAuthDTO.ChemoPartId, Approved = data.Status.StatusCode.Equals(0) };

            return Recorded(new Chemotherapy().UpdateChemoPartTreatment(treatment), "chemotherapy", treatment.Approved, data.PartnerReferenceNumber, messageLogs, auditTrail, newAuthDTO);
        }

        public bool UpdateRadiotherapyTreatmentDiscovery(TreatmentPlanOutcomeResponse data, TreatmentPlanOutcomeResponseAck response, MessageLogs messageLogs, AuditTrails auditTrail, NewAuthorizationsDTO newAuthDTO)
        {
            // The row is found by motivation id. As in the chemotherapy case, the reason and dates
            // are written as NULL.
            RadiotherapyTreatmentDTO treatment = new RadiotherapyTreatmentDTO { MotivationId = newAuthDTO.MotivationId, Approved = data.Status.StatusCode.Equals(0) };

            return Recorded(new Radiotherapy().UpdateRadiotherapyTreatment(treatment), "radiotherapy", treatment.Approved, data.PartnerReferenceNumber, messageLogs, auditTrail, newAuthDTO);
        }

        private bool Recorded(bool updated, string treatmentName, bool approved, string messageId, MessageLogs messageLogs, AuditTrails auditTrail, NewAuthorizationsDTO newAuthDTO)
        {
            // No row matched, so nothing is logged and the caller gets false.
            if (!updated)
                return false;

            // For example, this gives: NAI radiotherapy treatment of motivation id 42 recorded as
            // declined.
            string msg = string.Format("NAI {0} treatment of motivation id {1} recorded as {2}.", treatmentName, newAuthDTO.MotivationId, approved ? "approved" : "declined");

            // "DRAVILIN-123" becomes 123, and an id without the prefix is parsed as it is. If the
            // rest is not an integer, Convert.ToInt32 throws FormatException before the audit row
            // is written. A null id throws NullReferenceException.
            messageLogs.CreateMessageLogs(new MessageLogsDTO(Convert.ToInt32(messageId.TrimStart(_messageIdPrefix)), msg, true));
            auditTrail.CreateMessageLogs(msg);

            return true;
        }
    }
}
