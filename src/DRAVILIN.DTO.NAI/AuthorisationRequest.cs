/*
 * Plain data-transfer classes with only auto-properties and no logic, describing one authorisation
 * as a single object graph. AuthorisationRequest ties a routing header, principal and event
 * details to arrays of providers and of ICD10, tariff and NAPPI code lines, each carrying its own
 * status and reason.
 */
namespace DRAVILIN.DTO.NAI
{
    using System;
    using DRAVILIN.DTO.NAI.enumerators;

    /// <summary>
    /// Medscheme's answer to an authorisation request that DRAVILIN sent
    /// </summary>
    public class AuthorisationRequest
    {
        public RoutingHeader RoutingHeader { get; set; }
        public AuthorisationRequestPrincipalInformation PrincipalInformation { get; set; }
        public AuthorisationRequestEventInformation EventInformation { get; set; }
        /// <summary>
        /// No property has an initialiser, so on a new instance every array and nested object is
        /// null until assigned.
        /// </summary>
        public AuthorisationRequestProvider[] Providers { get; set; }
        public AuthorisationICD10Code[] AuthorisationICD10Code { get; set; }
        /// <summary>
        /// The property is spelled AuthorisationTariffCode, but its element type is
        /// AuthorisationTarrifCode.
        /// </summary>
        public AuthorisationTarrifCode[] AuthorisationTariffCode { get; set; }
        public AuthorisationNappiCode[] AuthorisationNappiCode { get; set; }
    }

    public class AuthorisationRequestPrincipalInformation
    {
        public string policyNumber { get; set; }
        public string schemeOptionCode { get; set; }
    }

    public class AuthorisationRequestEventInformation
    {
        /// <summary>
        /// The event status uses ParStatusEnum, while each code line uses StatusEnum.
        /// </summary>
        public ParStatusEnum Status { get; set; }
        public string StatusReason { get; set; }
        /// <summary>
        /// Nullable dates: null means no date was set.
        /// </summary>
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }

    public class AuthorisationRequestProvider
    {
        public string PracticeNo { get; set; }
    }

    public class AuthorisationICD10Code
    {
        public string Code { get; set; }
        public StatusEnum Status { get; set; }
        public string StatusReason { get; set; }
    }

    public class AuthorisationTarrifCode
    {
        public string Code { get; set; }
        public StatusEnum Status { get; set; }
        public string StatusReason { get; set; }
        /// <summary>
        /// Quantity is a non-nullable int, so an unset value reads as 0.
        /// </summary>
        public int Quantity { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }

    public class AuthorisationNappiCode
    {
        public string Code { get; set; }
        public StatusEnum Status { get; set; }
        public string StatusReason { get; set; }
        public int Quantity { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }
}
