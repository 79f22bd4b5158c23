/*
 * Receives a treatment-plan outcome from a medical scheme over a WCF HTTP endpoint and applies it
 * to the matching local authorization. TreatmentPlan drives a fixed sequence.
 * PreInitializeEndpoint loads settings and the expected Basic credentials, and AuthorizedRequest
 * checks the Authorization header against them. ConfigureEndpoint stores the serialized request,
 * validates it, and resolves the message, new-authorization and motivation records.
 * ProcessDataToSystem then updates chemotherapy or radiotherapy data before FinalizeTheRequest
 * records the reference number and notifies the submitter. The steps share state through instance
 * fields, so each relies on fields set by earlier steps, and all of them report back by writing a
 * code and description into the one _response status returned to the caller.
 */
using DRAVILIN.Global;
using DRAVILIN.Global.Extensions;
using DRAVILIN.Security;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Serialization;

namespace DRAVILIN.WebService
{
    /// <summary>
    /// This calls is used as the endpoint for requests which is processed.
    /// </summary>
    [ServiceBehavior(
       Namespace = "http://schemas.discovery.co.za/oncologytreatmentplan/v2/")]
    public class DiscoveryAuthRequest : IDiscoveryAuthRequest
    {
        #region Responses, class variables and private methods

        /// <summary>
        /// Prefix stripped from inbound message references before the remainder is tested as a
        /// number and used as the AuthMessages id.
        /// </summary>
        private readonly string _messageIdPrefix = "DRAVILIN-";
        /// <summary>
        /// Passed to the Motivations and SystemMessgesBO constructors; it is readonly and fixed at
        /// true.
        /// </summary>
        private readonly bool _debug = true;

        /// <summary>
        /// Loaded from the inbound token setting in PreInitializeEndpoint; it is an empty string
        /// when that setting is absent.
        /// </summary>
        private string _token = "";
        /// <summary>
        /// Numeric id parsed from the reference by ValidMessageID. It is the key for every
        /// MessageLogsDTO written afterwards and stays 0 until that step runs.
        /// </summary>
        private int _messageId = 0;
        /// <summary>
        /// Stored message row for _messageId. Its NewAuthId links to _newAuthDTO, and its
        /// CreateUser picks whose system message is updated in FinalizeTheRequest.
        /// </summary>
        private DTO.AuthMessagesDTO _messageDTO = null;
        /// <summary>
        /// New-authorization record resolved from _messageDTO.NewAuthId; its MotivationId,
        /// ChemoPartId and CreateUser select the motivation in ConfigureEndpoint.
        /// </summary>
        private DTO.NewAuthorizationsDTO _newAuthDTO = null;

        /// <summary>
        /// Returned to the caller with a message-log id appended, so the caller can quote the entry
        /// that holds the detailed error.
        /// </summary>
        private string _internalFailureMessage = "An internal processing failure occured and we could not process this response. Check audit log, with reference #";

        /// <summary>
        /// Expected Basic user name and password, read from settings in PreInitializeEndpoint.
        /// CheckPassword refuses every request while either is empty, and empty is also the value
        /// when the setting is missing.
        /// </summary>
        private string _discoveryServiceUsername = "";
        private string _discoveryServicePassword = "";

        private DTO.RadiotherapyTreatmentDTO _rtDTO = new DTO.RadiotherapyTreatmentDTO();
        private DTO.ChemoPartTreatmentDTO _ctDTO = new DTO.ChemoPartTreatmentDTO();

        /// <summary>
        /// Single acknowledgement shared by all steps of TreatmentPlan. Every step sets Status.Code
        /// and Status.Description on it, and whichever step writes last decides what the caller
        /// sees.
        /// </summary>
        private DTO.NAI.TreatmentPlanOutcomeResponseAck _response = new DTO.NAI.TreatmentPlanOutcomeResponseAck();

        /// <summary>
        /// Business-layer objects created once per instance and reused by every step for lookups
        /// and log writes.
        /// </summary>
        private AuthMessages _authMessages = new AuthMessages();
        private NewAuthorizations _newAuthorizations = new NewAuthorizations();
        private Chemotherapy _chemotherapy = new Chemotherapy();
        private Radiotherapy _radiotherapy = new Radiotherapy();
        private MessageLogs _messageLogs = new MessageLogs();
        private AuditTrails _auditTrail = new AuditTrails();
        private SystemUsers _systemUsers = new SystemUsers();

        /// <summary>
        /// Static, so one trace source is shared by all instances of the service.
        /// </summary>
        private static TraceSource _trace = new TraceSource("DRAVILIN");

        /// <summary>
        /// Full settings list from InitializeSetting; PreInitializeEndpoint picks individual values
        /// from it by name.
        /// </summary>
        private List<DTO.SettingsDTO> _settings;
        /// <summary>
        /// Motivation resolved in ConfigureEndpoint. Its TypeOfTreatment picks the update path in
        /// ProcessDataToSystem, and its patient and practice fields fill the notifications.
        /// </summary>
        private DTO.MotivationsDTO _motivation;

        /// <summary>
        /// Default mail server used by FinalizeTheRequest when the practice is not flagged to use
        /// its own SMTP settings.
        /// </summary>
        private string _smtpHost;
        private int _smtpPort;
        private string _smtpUsername;
        private string _smtpPassword;

        private const string Realm = "DRAVILIN_Autohrization_Service";

        /// <summary>
        /// Sets HTTP 401 on the outgoing reply through the WCF message property, so the status code
        /// travels with the SOAP response. It needs OperationContext.Current, which exists only
        /// while an operation is running.
        /// </summary>
        private void SetUnauthorizedResponse()
        {
            HttpResponseMessageProperty message = new HttpResponseMessageProperty();
            message.StatusCode = HttpStatusCode.Unauthorized;
            message.StatusDescription = "Unauthorized";
            OperationContext.Current.OutgoingMessageProperties[HttpResponseMessageProperty.Name] = message;
        }
        #endregion

        /// <summary>
        /// Over-ride method for receiving treatment information from Discovery workflow engines
        /// </summary>
        /// <param name="actionTreatmentPlanOutcomeResponse">Action being planned for patient (all information necessary)</param>
        public DTO.NAI.TreatmentPlanOutcomeResponseAck TreatmentPlan(DTO.NAI.TreatmentPlanOutcomeResponse actionTreatmentPlanOutcomeResponse)
        {
            // Captured before any step runs and handed to AuthorizedRequest, which reads the
            // Authorization header from it.
            HttpContext httpContext = HttpContext.Current;

            #region init data (required for authentication)
            // PreInitializeEndpoint must come first, because the credentials that
            // AuthorizedRequest compares against are only loaded there.
            try
            {
                string canStart = PreInitializeEndpoint(actionTreatmentPlanOutcomeResponse);
                // Any result other than the string true ends the call, and the caller receives the
                // status set inside PreInitializeEndpoint.
                if (canStart != "true") return _response;
            } catch (Exception)
            {
                // An exception escaping PreInitializeEndpoint returns the response with whatever
                // status it had reached.
                return _response;
            }
            #endregion

            #region authorization (required for processing remainder of request)
            // On failure AuthorizedRequest has already written AUTH01 into the status; this branch
            // adds the HTTP 401 status to the reply.
            if (!AuthorizedRequest(httpContext))
            {
                this.SetUnauthorizedResponse();
                return _response;
            }
            #endregion

            #region configure endpoint
            // A false result means one of the storage, validation or lookup steps already wrote
            // its error code, so the response is returned as is.
            if (ConfigureEndpoint(actionTreatmentPlanOutcomeResponse) == false) return _response;
            #endregion

            // Only reached when _messageId, _messageDTO, _newAuthDTO and _motivation are all set,
            // so these log entries carry the resolved message id.
            _messageLogs.CreateMessageLogs(new DTO.MessageLogsDTO(_messageId, "The Discovery scheme NAI service endpoint received a request. The request initialized and passed validation, continuing.", true));
            _auditTrail.CreateMessageLogs($"Discovery NAI Endpoint RequestAuthorization passed validation. Message id {_messageId}.");

            #region Process Update from Discovery
            try
            {
                // Its boolean result is not inspected. A false return leaves the error status
                // written by BuildErrorMessage in place, and control continues to the completion
                // log entries.
                ProcessDataToSystem(actionTreatmentPlanOutcomeResponse);
            }
            catch (Exception ex)
            {
                // Only exceptions that escape ProcessDataToSystem reach here. They replace both
                // status fields with fixed text, and the description starts with the exception
                // message.
                _response.Status.Code = @"This is  genral after all items";
                _response.Status.Description = ex.Message + "This is genral after all items";
                return _response;
            }


            // Mark request as finalized
            _messageLogs.CreateMessageLogs(new DTO.MessageLogsDTO(_messageId, "The Discovery scheme NAI request processing is now complete. Response header returned to sender.", true));
            _auditTrail.CreateMessageLogs($"The Discovery scheme NAI Endpoint RequestAuthorization is now complete. Returning header data to sender. Message id {_messageId}.");
            #endregion

            // Reached on success and also when ProcessDataToSystem returned false without
            // throwing, so only the status code tells the caller which case occurred.
            return _response;
        }

        /// <summary>
        /// Resets the status to code 0 with the description Request Processed, then loads settings
        /// and copies the token, SMTP and expected credential values into fields. It returns the
        /// string true on success and false after writing an error into the status.
        /// </summary>
        private string PreInitializeEndpoint(DTO.NAI.TreatmentPlanOutcomeResponse data)
        {
            //Set 0 response by default and only change when needed
            DTO.NAI.TreatmentPlanOutcomeResponseAckStatus status = new DTO.NAI.TreatmentPlanOutcomeResponseAckStatus();
            // Code 0 is the success status; later steps overwrite it only when they fail.
            status.Code = "0";
            status.Description = "Request Processed";
            _response.Status = status;

            try
            {
                try
                {
                    _auditTrail.CreateMessageLogs("Discovery NAI Endpoint RequestAuthorization. Initializing data to start processing.");

                    // _settings must be non-null here, because each lookup below filters it by
                    // name.
                    _settings = InitializeSetting();

                    // Each value is looked up by name, ignoring case, and falls back to an empty
                    // string when the setting is missing. For example, a list without SMTPUsername
                    // leaves _smtpUsername empty.
                    _token = _settings.Where(w => w.Name.Equals("B2BDiscoveryTokenInbound", StringComparison.OrdinalIgnoreCase)).FirstOrDefault() != null ? _settings.Where(w => w.Name.Equals("B2BDiscoveryTokenInbound", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().Value : "";

                    _smtpHost = _settings.Where(w => w.Name.Equals("SMTPServerHost", StringComparison.OrdinalIgnoreCase)).FirstOrDefault() != null ? _settings.Where(w => w.Name.Equals("SMTPServerHost", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().Value : "";
                    // The port is 0 when the setting is missing or its value is null. A value that
                    // is not a whole number makes Convert.ToInt32 throw, and the catch below turns
                    // that into a false result.
                    _smtpPort = _settings.Where(w => w.Name.Equals("SMTPServerPort", StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.Value != null ? Convert.ToInt32(_settings.Where(w => w.Name.Equals("SMTPServerPort", StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.Value) : 0;
                    _smtpUsername = _settings.Where(w => w.Name.Equals("SMTPUsername", StringComparison.OrdinalIgnoreCase)).FirstOrDefault() != null ? _settings.Where(w => w.Name.Equals("SMTPUsername", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().Value : "";
                    _smtpPassword = _settings.Where(w => w.Name.Equals("SMTPPassword", StringComparison.OrdinalIgnoreCase)).FirstOrDefault() != null ? _settings.Where(w => w.Name.Equals("SMTPPassword", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().Value : "";

                    // These two fields are what CheckPassword compares the Basic credentials
                    // against, so this block must run before AuthorizedRequest.
                    _discoveryServiceUsername = _settings.Where(w => w.Name.Equals("B2BDiscoveryServiceUsername", StringComparison.OrdinalIgnoreCase)).FirstOrDefault() != null ? _settings.Where(w => w.Name.Equals("B2BDiscoveryServiceUsername", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().Value : "";
                    _discoveryServicePassword = _settings.Where(w => w.Name.Equals("B2BDiscoveryServicePassword", StringComparison.OrdinalIgnoreCase)).FirstOrDefault() != null ? _settings.Where(w => w.Name.Equals("B2BDiscoveryServicePassword", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().Value : "";
                }
                catch (Exception e)
                {
                    // The exception text becomes the status code returned to the caller, and false
                    // stops TreatmentPlan before authorization.
                    _response.Status.Code = e.ToString();
                    return "false";
                }
            }
            catch (Exception ex)
            {
                string message = ex.Message;
                _auditTrail.CreateMessageLogs(string.Format("PreInitializeEndpoint failed. Error: {0}", message));
                _response.Status.Code = "in config swaps";
                return "false";
            }
            
            return "true";
        }

        /// <summary>
        /// Resets the status to success, then runs three gates in order: store the serialized
        /// request, validate required fields and resolve the message records, and load the
        /// motivation. The first gate that fails has already written its status and returns false.
        /// Validation must come before the motivation lookup because it sets _newAuthDTO.
        /// </summary>
        private bool ConfigureEndpoint(DTO.NAI.TreatmentPlanOutcomeResponse data)
        {
            // Set 0 response by default and only change when needed
            DTO.NAI.TreatmentPlanOutcomeResponseAckStatus status = new DTO.NAI.TreatmentPlanOutcomeResponseAckStatus();
            status.Code = "0";
            status.Description = "Request Processed";
            _response.Status = status;

            #region Update inbound XML
            // Runs before validation, so a request whose reference resolves to a stored message
            // has its XML saved even if a later check rejects it.
            if (SaveOrReportXMLInbound(data) == false)
            {
                return false;
            }
            #endregion

            #region Validation for required data
            // Sets _messageId, _messageDTO and _newAuthDTO as a side effect when it succeeds.
            if (ValidDataSubmitted(data) == false)
            {
                _auditTrail.CreateMessageLogs("NAI Discovery scheme endpoint initializing not possible because submitted data not complete.");
                return false;
            }
            #endregion

            #region Configure data to process
            // The motivation lookup uses the MotivationId, ChemoPartId and CreateUser of the
            // record found during validation. An exception from it is reported as OP02, with the
            // exception message as the description.
            try
            {
                // Get identifier of the physical motivation
                _motivation = new Security.Motivations(_debug).GetMotivation(_newAuthDTO.MotivationId, _newAuthDTO.ChemoPartId, _newAuthDTO.CreateUser);

                // Check that motivation not null, which will indicate that Discovery is sending a motivation which is not relevant or
                // should be ignored
                if (_motivation == null)
                {
                    // OP01 is returned when no motivation matches. The description tells the
                    // caller the request is complete, and returning false skips all processing.
                    _response.Status.Code = "OP01";
                    _response.Status.Description = "DRAVILIN removed this authorization request from the system. The request is considered to be complete.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                string message = ex.Message;
                _auditTrail.CreateMessageLogs(string.Format("RequestAuthorization failed. Error: {0}", message));
                _response.Status.Code = "OP02";
                _response.Status.Description = message;
                return false;
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Initialize additional settings used in the specific Machine To Machine communications
        /// </summary>
        /// <returns>List of settings for this integration</returns>
        private List<DTO.SettingsDTO> InitializeSetting()
        {
            // Returns the complete settings list from the business layer; the caller does the
            // filtering by name.
            Settings settingsBL = new Settings();
            List<DTO.SettingsDTO> settings = settingsBL.GetAll();

            return settings;
        }

        /// <summary>
        /// Check that the inbound request provided authorization headers and that we have credentials for authorization
        /// </summary>
        /// <param name="httpContext">The inbound context</param>
        /// <returns></returns>
        private bool AuthorizedRequest(HttpContext httpContext)
        {
            // Starts as false, so every path that does not reach a successful AuthenticateUser
            // ends with AUTH01.
            bool authorized = false;

            // A request with no Authorization header gives null here, and the audit entry records
            // it together with the expected user name.
            string authHeader = httpContext.Request.Headers["Authorization"];
            if (authHeader == null)
            {
                _auditTrail.CreateMessageLogs("B2B inbound authorization header value is null or empty. We expected basic authentication for user [" + _discoveryServiceUsername + "]. Endpoint processing abandoned.");
            }
            else
            {
                if (authHeader != null)
                {
                    // Splits the header into scheme and parameter. For a header of Basic followed
                    // by a token, Scheme is Basic and Parameter is the token.
                    AuthenticationHeaderValue authValue = AuthenticationHeaderValue.Parse(authHeader);
                    // RFC 2617 sec 1.2, "scheme" name is case-insensitive
                    if (authValue.Scheme != null && authValue.Scheme.ToLower().Equals("basic") && authValue.Parameter != null)
                    {
                        // The parameter is still the encoded credential string; AuthenticateUser
                        // decodes and checks it.
                        authorized = AuthenticateUser(authValue.Parameter);
                    }
                    else
                    {
                        // Any other scheme, or Basic without a parameter, is logged with the raw
                        // header value.
                        _auditTrail.CreateMessageLogs("B2B inbound authorization header value is [" + authHeader + "] but we expected basic authentication for user [" + _discoveryServiceUsername + "]. Endpoint processing abandoned.");
                    }
                }
            }

            // Success returns without touching the status, which still holds the code 0 set in
            // PreInitializeEndpoint.
            if (authorized == true) return authorized;

            // Every failure, whatever the cause, shares the AUTH01 code; the specific reason goes
            // only to the audit trail.
            _response.Status.Code = "AUTH01";
            _response.Status.Description = "You are not authorized to use this service. contact support@oncology-portal.example";
            _auditTrail.CreateMessageLogs("Request failed to provide valid authorization token. Endpoint processing abandoned.");

            return false;
        }

        /// <summary>
        /// Required fields are checked before the message id, so a missing reference is reported as
        /// MAIN01 rather than MAIN03.
        /// </summary>
        private bool ValidDataSubmitted(DTO.NAI.TreatmentPlanOutcomeResponse data)
        {
            if (!ValidRequiredFields(data)) return false;
            if (!ValidMessageID(data)) return false;
            return true;
        }

        /// <summary>
        /// This on will validate an inbound request authorization
        /// </summary>
        /// <param name="data">Inbound Authorization request (from B2B)</param>
        private bool ValidDataSubmitted(DTO.NAI.AuthorisationRequest data)
        {
            // Uses the same order as the overload above, for the routing-header request type:
            // field checks first, then message id resolution, which fills the shared record
            // fields.
            if (!ValidRequiredFields(data)) return false;
            if (!ValidMessageID(data)) return false;

            //If we had not returned false above
            return true;
        }

        /// <summary>
        /// Only the partner reference and correlation id are required for an outcome response; an
        /// empty or null value fails with MAIN01 or MAIN02 respectively.
        /// </summary>
        private bool ValidRequiredFields(DTO.NAI.TreatmentPlanOutcomeResponse data)
        {
            // Check if you get the correct  partnferreferncenumber
            if (string.IsNullOrEmpty(data.PartnerReferenceNumber)) return BuildErrorMessage("MedAidAdministrator required", "MAIN01");

            // Check if you get the correct B2BcorrelationId
            if (string.IsNullOrEmpty(data.B2BCorrelationID)) return BuildErrorMessage("B2BCorrelationID required", "MAIN02");

            //If we did not alreadt return false above
            return true;
        }

        /// <summary>
        /// This method will check all required fields in the data object to ensure integrity and that we can save this request if it
        /// is inbound new or inbound to authorize a motivation
        /// </summary>
        /// <param name="data">Inbound Authorization requrest</param>
        private bool ValidRequiredFields(DTO.NAI.AuthorisationRequest data)
        {
            //Validate RoutingHeader
            if (data.RoutingHeader == null) return BuildErrorMessage("Routing Header required", "MAIN01");
            // Checks stop at the first failure, so the caller sees only one error code per request
            // even when several fields are missing.
            if (data.RoutingHeader.TransactionTimestamp == null) return BuildErrorMessage("Invalid or missing transaction timestamp", "HDR004");
            if (string.IsNullOrEmpty(data.RoutingHeader.MedAidAdministrator)) return BuildErrorMessage("MedAidAdministrator required", "HDR005");
            if (string.IsNullOrEmpty(data.RoutingHeader.MessageId)) return BuildErrorMessage("MessageId required", "HDR010");

            //Validate PrincipalInfromation
            if (data.PrincipalInformation == null) return BuildErrorMessage("Principal Member Information required", "MAIN02");
            if (string.IsNullOrEmpty(data.PrincipalInformation.policyNumber)) return BuildErrorMessage("policy number required", "MEM001");
            if (string.IsNullOrEmpty(data.PrincipalInformation.schemeOptionCode)) return BuildErrorMessage("SchemaCode required", "MEM003");

            //Valid Event Information
            if (data.EventInformation == null) return BuildErrorMessage("Event Information required", "MAIN04");

            // A declined event must carry a reason; other statuses may leave StatusReason empty.
            if (data.EventInformation.Status == DTO.NAI.enumerators.ParStatusEnum.Declined)
            {
                if (string.IsNullOrEmpty(data.EventInformation.StatusReason)) return BuildErrorMessage("Status reason required for declined status", "EVE003");

            }

            // Each date is turned into its string form and parsed back, and anything
            // DateTime.TryParse rejects fails with EVE005 or EVE006. The parsed tempDate is reused
            // below and only the success flag matters.
            if (DateTime.TryParse(data.EventInformation.StartDate.ToString(), out DateTime tempDate) == false) return BuildErrorMessage("Start Date required", "EVE005");
            if (DateTime.TryParse(data.EventInformation.EndDate.ToString(), out tempDate) == false) return BuildErrorMessage("End Date required", "EVE006");

            // Null and empty provider lists both give MAIN05, and every provider then needs a
            // practice number.
            if (data.Providers == null) return BuildErrorMessage("At least one provider is required", "MAIN05");
            if (data.Providers.Count() < 1) return BuildErrorMessage("At least one provider is required", "MAIN05");

            foreach (DTO.NAI.AuthorisationRequestProvider provider in data.Providers)
            {
                if (string.IsNullOrEmpty(provider.PracticeNo)) return BuildErrorMessage("Practice Number required", "PRV0001");
            }

            //Check ICD10 Codes
            if (data.AuthorisationICD10Code == null) return BuildErrorMessage("Event Information required", "MAIN04");
            // At least one ICD10 code is required. A null or empty list is reported with the
            // MAIN04 code also used for missing event information.
            if (data.AuthorisationICD10Code.Count() < 1) return BuildErrorMessage("Event Information required", "MAIN04");

            foreach (DTO.NAI.AuthorisationICD10Code code in data.AuthorisationICD10Code)
            {
                if (string.IsNullOrEmpty(code.Code)) return BuildErrorMessage("Code required", "ICD001");

                // As with the event, a declined code needs a StatusReason.
                if (code.Status == DTO.NAI.enumerators.StatusEnum.Declined)
                {
                    if (string.IsNullOrEmpty(code.StatusReason)) return BuildErrorMessage("Status reason required for declined status", "ICD004");

                }
            }

            //Check AuthorisationTariffCode
            if (data.AuthorisationTariffCode != null)
            {
                // Tariff codes are optional, and a null list skips this block. Each entry that is
                // present needs a code, a reason when declined, a quantity of at least 1 and
                // parsable dates; for example, quantity 0 fails with TAR006.
                foreach (DTO.NAI.AuthorisationTarrifCode code in data.AuthorisationTariffCode)
                {
                    if (string.IsNullOrEmpty(code.Code)) return BuildErrorMessage("Tariff code required", "TAR001");

                    if (code.Status == DTO.NAI.enumerators.StatusEnum.Declined)
                    {
                        if (string.IsNullOrEmpty(code.StatusReason)) return BuildErrorMessage("Status reason required for declined status", "TAR005");

                    }

                    if (code.Quantity < 1) return BuildErrorMessage("Quantity not provided", "TAR006");

                    if (DateTime.TryParse(code.StartDate.ToString(), out tempDate) == false) return BuildErrorMessage("Start Date required", "TAR007");
                    if (DateTime.TryParse(code.EndDate.ToString(), out tempDate) == false) return BuildErrorMessage("End Date required", "TAR008");
                }
            }

            //Check AuthorisationNappiCode
            if (data.AuthorisationNappiCode != null)
            {
                // Nappi codes follow the same rules as tariff codes, with NAP error codes.
                foreach (DTO.NAI.AuthorisationNappiCode code in data.AuthorisationNappiCode)
                {
                    if (string.IsNullOrEmpty(code.Code)) return BuildErrorMessage("Nappi code required", "NAP001");

                    if (code.Status == DTO.NAI.enumerators.StatusEnum.Declined)
                    {
                        if (string.IsNullOrEmpty(code.StatusReason)) return BuildErrorMessage("Status reason required for declined status", "NAP004");

                    }

                    if (code.Quantity < 1) return BuildErrorMessage("Quantity not provided", "NAP005");

                    if (DateTime.TryParse(code.StartDate.ToString(), out tempDate) == false) return BuildErrorMessage("Start Date required", "NAP006");
                    if (DateTime.TryParse(code.EndDate.ToString(), out tempDate) == false) return BuildErrorMessage("End Date required", "NAP007");
                }
            }

            //Everything is fine
            return true;
        }

        /// <summary>
        /// Resolves the partner reference to stored records in three checks. The part after the
        /// prefix must be numeric, an AuthMessages row must exist for it, and that row's NewAuthId
        /// must match a new-authorization record. For example, a remainder of 123 sets _messageId
        /// to 123 and loads message 123. Fields set by earlier checks stay set even when a later
        /// one fails.
        /// </summary>
        private bool ValidMessageID(DTO.NAI.TreatmentPlanOutcomeResponse data)
        {
            // Check that the message id is properly formatted
            string messageIdTrim = data.PartnerReferenceNumber;
            // PartnerReferenceNumber is non-empty here because ValidRequiredFields ran first.
            messageIdTrim = messageIdTrim.TrimStart(_messageIdPrefix);
            if (messageIdTrim.IsNumeric() == false) return BuildErrorMessage("MessageId invalid, no match found", "MAIN03");

            // Check that the message id exists (this must be logged)
            _messageId = Convert.ToInt32(messageIdTrim);
            _messageDTO = _authMessages.GetAuthorizationMessage(_messageId);

            if (_messageDTO == null) return BuildErrorMessage($"PartnerReferenceNumber could not be matched to our database. Id provided ({_messageId})", "MAIN03");

            // Check that the AUTH ID is in the system (else someone is playing dirty pool)
            _newAuthDTO = _newAuthorizations.GetNewAuthorization(_messageDTO.NewAuthId);
            // A message that points to a missing new-authorization record is logged to both logs.
            // The caller gets the generic failure text with the message-log id instead of the
            // details.
            if (_newAuthDTO == null)
            {
                string error = $"NAI Discovery scheme Endpoint Authorization Request. Validate MessageID. New Authorization Data for ID {_messageDTO.NewAuthId} not found! Service will not process this.";
                _auditTrail.CreateMessageLogs(error);
                var errorLogId = _messageLogs.CreateMessageLogs(new DTO.MessageLogsDTO(_messageId, error, true));
                return BuildErrorMessage($"{_internalFailureMessage} {errorLogId}", "MAIN03");
            }

            return true;
        }

        /// <summary>
        /// Makes the same three checks as the overload above, but reads the id from
        /// RoutingHeader.MessageId, which ValidRequiredFields has already required to be non-empty.
        /// </summary>
        private bool ValidMessageID(DTO.NAI.AuthorisationRequest data)
        {
            // Check that the message id is properly formatted
            string messageIdTrim = data.RoutingHeader.MessageId;
            messageIdTrim = messageIdTrim.TrimStart(_messageIdPrefix);
            if (messageIdTrim.IsNumeric() == false) return BuildErrorMessage("MessageId invalid, no match found", "MAIN03");

            // Check that the message id exists (this must be logged)
            _messageId = Convert.ToInt32(messageIdTrim);
            _messageDTO = _authMessages.GetAuthorizationMessage(_messageId);
            if (_messageDTO == null) return BuildErrorMessage($"MessageId could not be matched to our database. Id provided ({_messageId})", "MAIN03");

            // Check that the AUTH ID is in the system (else someone is playing dirty pool)
            _newAuthDTO = _newAuthorizations.GetNewAuthorization(_messageDTO.NewAuthId);
            if (_newAuthDTO == null)
            {
                string error = $"NAI Discovery scheme Endpoint Authorization Request. Validate MessageID. New Authorization Data for ID {_messageDTO.NewAuthId} not found! Service will not process this.";
                _auditTrail.CreateMessageLogs(error);
                var errorLogId = _messageLogs.CreateMessageLogs(new DTO.MessageLogsDTO(_messageId, error, true));
                return BuildErrorMessage($"{_internalFailureMessage} {errorLogId}", "MAIN03");
            }

            return true;
        }

        /// <summary>
        /// Writes the error to the audit trail and into both status fields, and always returns
        /// false so callers can return its result directly. For example, the message MessageId
        /// required with code HDR010 gives the description Error Code: HDR010 MessageId required.
        /// With a null or empty code the description is the message alone.
        /// </summary>
        private bool BuildErrorMessage(string message, string errorCode)
        {
            var startCode = string.IsNullOrEmpty(errorCode) ? "" : $"Error Code: {errorCode} ";
            var logMessage = startCode + message;
            _auditTrail.CreateMessageLogs(logMessage);
            _response.Status.Code = errorCode;
            _response.Status.Description = logMessage;

            return false;
        }

        /// <summary>
        /// Applies the outcome according to the motivation's treatment type: Managed goes to the
        /// chemotherapy update, Radiotherapy to the radiotherapy update, and any other type skips
        /// both. FinalizeTheRequest runs only if no update fails. A failure writes an audit entry
        /// and a message log entry, then returns false through BuildErrorMessage with code HDR010
        /// and the log id.
        /// </summary>
        private bool ProcessDataToSystem(DTO.NAI.TreatmentPlanOutcomeResponse data)
        {
            var convertor = new GlobalStuff();
            // Serialized before any update, so the inbound payload can be attached to the audit
            // entry if the chemotherapy update fails.
            string inboundJson = convertor.ObjectToJson(data); //Ensure that we have equal data to save with in error case

            if (_motivation.TypeOfTreatment == DTO.NAI.enumerators.TreatmentTypeEnum.Managed)
            {
                try
                {
                    // The update helpers receive the shared response, both log objects and the
                    // new-authorization record.
                    if (UpdateChemotherapy(data) == false)
                    {
                        string message = $"NAI Discovery Scheme Endpoint RequestAuthorization. ProcessDataToSystem. Chemotherapy Part update (Managed). Could not update motivation id {_newAuthDTO.MotivationId}, chemoPart ID {_newAuthDTO.ChemoPartId}! Critical Failure. Data written to B2B audit log.";
                        //We cannot directly roll back updates to the system if other external sytems updated data, but we can inform correct persons of the failure
                        _auditTrail.CreateMessageLogs(message + inboundJson);
                        var errorLogId = _messageLogs.CreateMessageLogs(new DTO.MessageLogsDTO(_messageId, message, true));
                        return BuildErrorMessage($"{_internalFailureMessage} {errorLogId}", "HDR010");
                    }
                    _messageLogs.CreateMessageLogs(new DTO.MessageLogsDTO(_messageId, "NAI chemotherapy data was succesfully updated in the system. Continuing to finalize authorization details and correspondence.", true));
                }
                catch (Exception ex)
                {
                    string message = $"NAI Discovery Scheme Endpoint RequestAuthorization. ProcessDataToSystem. Chemotherapy Part update. Could not update motivation id {_newAuthDTO.MotivationId}, chemoPart ID {_newAuthDTO.ChemoPartId}! Critical Failure. Data written to B2B audit log.";
                    // The exception text is added after the payload, so the audit entry and the
                    // message log both hold the full detail.
                    message = $"{ message}{inboundJson} Exception: {ex.ToString()}";

                    //We cannot directly roll back updates to the system if other external sytems updated data, but we can inform correct persons of the failure
                    _auditTrail.CreateMessageLogs(message);
                    var errorLogId = _messageLogs.CreateMessageLogs(new DTO.MessageLogsDTO(_messageId, message, true));
                    return BuildErrorMessage($"{_internalFailureMessage} {errorLogId}", "HDR010");
                }
            }

            // This is a separate if, but a motivation has a single TypeOfTreatment, so at most one
            // of the two updates runs.
            if (_motivation.TypeOfTreatment == DTO.NAI.enumerators.TreatmentTypeEnum.Radiotherapy)
            {
                try
                {
                    if (UpdateRadiotherapy(data) == false)
                    {
                        string message = $"NAI Discovery Scheme Endpoint RequestAuthorization. ProcessDataToSystem. Radiotherapy update. Could not update radiotherapy motivation id {_newAuthDTO.MotivationId}! Critical Failure. Data written to event log.";
                        //We cannot directly roll back updates to the system if other external sytems updated data, but we can inform correct persons of the failure
                        _auditTrail.CreateMessageLogs(message);
                        var errorLogId = _messageLogs.CreateMessageLogs(new DTO.MessageLogsDTO(_messageId, message, true));
                        return BuildErrorMessage($"{_internalFailureMessage} {errorLogId}", "HDR010");
                    }
                    _messageLogs.CreateMessageLogs(new DTO.MessageLogsDTO(_messageId, "NAI radiotherapy data was succesfully updated in the system. Continuing to finalize authorization details and correspondence.", true));
                }
                catch (Exception ex)
                {
                    string message = $"NAI Discovery Scheme Endpoint RequestAuthorization. ProcessDataToSystem. Radiotherapy update. Could not update radiotherapy motivation id {_newAuthDTO.MotivationId}! Critical Failure. Data written to B2B audit log.";
                    // Unlike the chemotherapy path, the radiotherapy messages do not include the
                    // inbound JSON.
                    message = $"{message} Exception: {ex.ToString()}";

                    //We cannot directly roll back updates to the system if other external sytems updated data, but we can inform correct persons of the failure
                    _auditTrail.CreateMessageLogs(message);
                    var errorLogId = _messageLogs.CreateMessageLogs(new DTO.MessageLogsDTO(_messageId, message, true));
                    return BuildErrorMessage($"{_internalFailureMessage} {errorLogId}", "HDR010");
                }
            }

            // Its result is not checked; exceptions from it propagate to the catch in
            // TreatmentPlan.
            FinalizeTheRequest(data);
            return true;
        }

        /// <summary>
        /// Creates a new MotivationTreatment for each call and passes its boolean result straight
        /// through.
        /// </summary>
        private bool UpdateChemotherapy(DTO.NAI.TreatmentPlanOutcomeResponse data)
        {
            var motivationTreatment = new MotivationTreatment();
            if (motivationTreatment.UpdateChemotherapyTreatmentDiscovery(data, _response, _messageLogs, _auditTrail, _newAuthDTO) == false) return false;
            return true;
        }

        /// <summary>
        /// Same shape as UpdateChemotherapy, but calls the radiotherapy update.
        /// </summary>
        private bool UpdateRadiotherapy(DTO.NAI.TreatmentPlanOutcomeResponse data)
        {
            var motivationTreatment = new MotivationTreatment();
            if (motivationTreatment.UpdateRadiotherapyTreatmentDiscovery(data, _response, _messageLogs, _auditTrail, _newAuthDTO) == false) return false;
            return true;
        }

        /// <summary>
        /// Records the scheme reference number against the new authorization and updates the
        /// submitter's system message. Unlike the overload for AuthorisationRequest, this one sends
        /// no email.
        /// </summary>
        private bool FinalizeTheRequest(DTO.NAI.TreatmentPlanOutcomeResponse data)
        {
            _auditTrail.CreateMessageLogs("NAI Discovery Scheme - Sedding email to practice.");

            // StatusCode 0 counts as approved; any other code, for example 3, puts declined in the
            // message text.
            bool statusIsApproved = data.Status.StatusCode.Equals(0);
            string outcome = "approved";
            if (!statusIsApproved) outcome = "declined";

            //Add the external motivation number for this submission so the nominal practice and scheme members would know
            //which submission this reference is for
            _messageLogs.CreateMessageLogs(new DTO.MessageLogsDTO(_messageId, "Updating the authorization number.", true));
            // Stores DhsReferenceNumber as the authorization number, so this submission can be
            // matched to the scheme's reference.
            _newAuthorizations.UpdateNewAuthorizationAuthorizationFromResponse(_messageDTO.NewAuthId, data.DhsReferenceNumber);

            //Add to internal system notification list
            _messageLogs.CreateMessageLogs(new DTO.MessageLogsDTO(_messageId, "Logging the status in the system message log for the submitter.", true));
            var systemMesBO = new SystemMessgesBO(_debug);
            // Looks up the existing system message for the submitter by user, the value 2 and the
            // motivation id. It then rewrites the description and marks the message unread.
            var systemMesDTO = systemMesBO.GetSystemMessage(_messageDTO.CreateUser, 2, _newAuthDTO.MotivationId.ToString());
            string systemMsg = "Patient authorization with id/passport " + _motivation.PatientID + " is now complete. Status was " + outcome + ".";
            systemMesDTO.Description = systemMsg;
            systemMesDTO.MessageRead = false;
            systemMesBO.UpdateSystemMessage(systemMesDTO);

            return true;
        }

        /// <summary>
        /// Follows the same steps as the overload above, for an AuthorisationRequest, and also
        /// emails the practice. Approval depends on EventInformation.Status, and the routing
        /// header's MedAidEventNo is stored as the authorization number.
        /// </summary>
        private bool FinalizeTheRequest(DTO.NAI.AuthorisationRequest data)
        {
            //Send email to practice if required to notify them of approval/decline or more info
            _auditTrail.CreateMessageLogs("NAI Discovery Scheme - Sedding email to practice.");

            // Only the Approved status gives approved; every other status value is reported as
            // declined.
            bool statusIsApproved = data.EventInformation.Status == DTO.NAI.enumerators.ParStatusEnum.Approved;
            string outcome = "approved";
            if (!statusIsApproved) outcome = "declined";

            var globalStuff = new Global.GlobalStuff();
            string subject = "B2B Scheme authorization responded with " + outcome + " status.";
            string message = "Response from B2B Authorization.<br/><br/>Your authorization for patient " + _motivation.PatientInitials + " " + _motivation.PatientSurname + ", passport/id " + _motivation.PatientID + ", submission with id " + _messageId.ToString() + " was returned with " + outcome + " status.<br/>Full details may be found in the Authorization System.<br/><br/>DRAVILIN online system";

            // A practice flagged to use its own SMTP server sends with its stored host, port and
            // credentials; otherwise the server settings loaded in PreInitializeEndpoint are used.
            // The practice address is both the sender and the sole recipient.
            if (_motivation.PracticeUsePracticeSMTP)
            {
                globalStuff.SendEMail(_motivation.PracticeEmail, _motivation.PracticeSMTPHost, _motivation.PracticeSMTPPort, _motivation.PracticeSMTPUsername, _motivation.PracticeSMTPPassword,
                              new List<string>() { _motivation.PracticeEmail },
                              subject, message, null, null);
            }
            else
            {
                globalStuff.SendEMail(_motivation.PracticeEmail, _smtpHost, _smtpPort, _smtpUsername, _smtpPassword,
                                new List<string>() { _motivation.PracticeEmail },
                                subject, message, null, null);
            }

            // Written once SendEMail returns without throwing.
            _messageLogs.CreateMessageLogs(new DTO.MessageLogsDTO(_messageId, "Practice was notified via email of NAI " + outcome + " status.", true));


            //Add the external motivation number for this submission so the nominal practice and scheme members would know
            //which submission this reference is for
            _messageLogs.CreateMessageLogs(new DTO.MessageLogsDTO(_messageId, "Updating the authorization number.", true));
            _newAuthorizations.UpdateNewAuthorizationAuthorizationFromResponse(_messageDTO.NewAuthId, data.RoutingHeader.MedAidEventNo);

            //Add to internal system notification list
            _messageLogs.CreateMessageLogs(new DTO.MessageLogsDTO(_messageId, "Logging the status in the system message log for the submitter.", true));
            var systemMesBO = new SystemMessgesBO(_debug);
            var systemMesDTO = systemMesBO.GetSystemMessage(_messageDTO.CreateUser, 2, _newAuthDTO.MotivationId.ToString());
            string systemMsg = "Patient authorization with id/passport " + _motivation.PatientID + " is now complete. Status was " + outcome + ".";
            systemMesDTO.Description = systemMsg;
            systemMesDTO.MessageRead = false;
            systemMesBO.UpdateSystemMessage(systemMesDTO);

            return true;
        }

        /// <summary>
        /// This method will inform us of the exceptional error that occured while processing the system
        /// </summary>
        /// <param name="e">Captured exception</param>
        private void CreateTraceInfo(Exception e)
        {
            // Writes the exception as an Error event with id 1, then closes the listeners of the
            // static source shared by every instance.
            _trace.TraceData(TraceEventType.Error, 1, e);
            _trace.Close();
        }

        /// <summary>
        /// This method will inform us of the exceptional state that the system encountered.
        /// </summary>
        /// <param name="traceEventType"></param>
        /// <param name="message"></param>
        private static void CreateTraceInfo(TraceEventType traceEventType, string message)
        {
            // Same as the overload above, but with a caller-chosen event type and a plain message.
            _trace.TraceData(traceEventType, 1, message);
            _trace.Close();
        }

        /// <summary>
        /// Depth-first search that checks each node before its children and returns the first whose
        /// Name matches exactly, case included. For example, searching from doc.ChildNodes finds a
        /// PartnerReferenceNumber element at any depth below the root. Null means no match.
        /// </summary>
        private XmlNode FindNode(XmlNodeList list, string nodeName)
        {
            if (list.Count > 0)
            {
                foreach (XmlNode node in list)
                {
                    if (node.Name.Equals(nodeName)) return node;
                    if (node.HasChildNodes)
                    {
                        XmlNode valueNode = FindNode(node.ChildNodes, nodeName);
                        if (valueNode != null) return valueNode;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Serializes the received object back to XML, finds PartnerReferenceNumber in it and saves
        /// the XML against the matching stored message. It returns true only when the remainder
        /// after the prefix is numeric and the update reports success; every other case logs and
        /// fails with HDR010.
        /// </summary>
        private bool SaveOrReportXMLInbound(DTO.NAI.TreatmentPlanOutcomeResponse authorisationRequest)
        {
            MemoryStream memoryStream = new MemoryStream();

            XmlSerializer serializer = new XmlSerializer(authorisationRequest.GetType());
            serializer.Serialize(memoryStream, authorisationRequest);
            // The stored text is this re-serialized form of the object, not the bytes that arrived
            // on the wire.
            String parsedRequest = Encoding.UTF8.GetString(memoryStream.ToArray());

            // Stays NOT PROVIDED when the node is missing, so the error message shows which case
            // occurred.
            string valueFound = "NOT PROVIDED";
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(parsedRequest);

            XmlNode messageId = FindNode(doc.ChildNodes, "PartnerReferenceNumber");

            if (messageId != null)
            {
                valueFound = messageId.InnerText;

                AuthMessages authMes = new AuthMessages();

                valueFound = valueFound.TrimStart(_messageIdPrefix);
                if (valueFound.IsNumeric())
                {
                    bool resultOk = authMes.UpdateAuthorizationMessageContentIn(Convert.ToInt32(valueFound), parsedRequest);
                    if (resultOk == true) return true;
                }
            }

            _auditTrail.CreateMessageLogs("No valid Message for - [" + valueFound + "] node found in xml. We cannot update message xml log.");
            return BuildErrorMessage("PartnerRefereceNumber invalid, no match found. Id provided (" + valueFound + ")", "HDR010");
        }

        /// <summary>
        /// Save inbound data to system message log
        /// </summary>
        /// <param name="authorisationRequest">Inbound data</param>
        private bool SaveOrReportXMLInbound(DTO.NAI.AuthorisationRequest authorisationRequest)
        {
            // For this request type the messageId node is tried first and PartnerReferenceNumber
            // second; a failed attempt on the first falls through to the second.
            MemoryStream memoryStream = new MemoryStream();

            XmlSerializer serializer = new XmlSerializer(authorisationRequest.GetType());
            serializer.Serialize(memoryStream, authorisationRequest);
            String parsedRequest = Encoding.UTF8.GetString(memoryStream.ToArray());

            string valueFound = "NOT PROVIDED";
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(parsedRequest);

            XmlNode messageId = FindNode(doc.ChildNodes, "messageId");
            if (messageId != null)
            {
                valueFound = messageId.InnerText;
                AuthMessages authMes = new AuthMessages();

                valueFound = valueFound.TrimStart(_messageIdPrefix);

                if (valueFound.IsNumeric())
                {
                    bool resultOk = authMes.UpdateAuthorizationMessageContentIn(Convert.ToInt32(valueFound), parsedRequest);
                    if (resultOk == true) return true;
                }
            }

            // valueFound keeps the last value tried, so when both nodes exist the error below
            // reports the PartnerReferenceNumber value.
            messageId = FindNode(doc.ChildNodes, "PartnerReferenceNumber");
            if (messageId != null)
            {
                valueFound = messageId.InnerText;
                AuthMessages authMes = new AuthMessages();

                valueFound = valueFound.TrimStart(_messageIdPrefix);

                if (valueFound.IsNumeric())
                {
                    bool resultOk = authMes.UpdateAuthorizationMessageContentIn(Convert.ToInt32(valueFound), parsedRequest);
                    if (resultOk == true) return true;
                }
            }

            // The full serialized request goes to the audit trail, so the payload is kept even
            // though it could not be saved against a message.
            _auditTrail.CreateMessageLogs("No valid [MessageId] node found in xml. We cannot update message xml log.[" + parsedRequest + "]");
            return BuildErrorMessage("MessageId invalid, no match found. Id provided (" + valueFound + ")", "HDR010");
        }

        /// <summary>
        /// This method will authenticate the request against configured options
        /// </summary>
        /// <param name="credentials">Authentication Credential bundle</param>
        /// <returns>Authorization succeeded</returns>
        private bool AuthenticateUser(string credentials)
        {
            // Decodes a Basic credential, splits it and checks it. On success it sets the
            // principal and returns true; otherwise it sets HTTP 401 on the ASP.NET response and
            // returns false.
            try
            {
                // ISO-8859-1 maps each decoded byte to one character, so any byte sequence in the
                // name or password still produces a string.
                Encoding encoding = Encoding.GetEncoding("iso-8859-1");
                // Invalid Base64 throws FormatException here, which the catch below handles.
                credentials = encoding.GetString(Convert.FromBase64String(credentials));

                // Only the first colon splits the pair, so a password may contain colons: svc:p:w
                // gives the name svc and the password p:w.
                int separator = credentials.IndexOf(':');
                string name = credentials.Substring(0, separator);
                string password = credentials.Substring(separator + 1);

                if (this.CheckPassword(name, password))
                {
                    // The principal gets the supplied name and no roles.
                    var identity = new GenericIdentity(name);
                    SetPrincipal(new GenericPrincipal(identity, null));
                    return true;
                }
                else
                {
                    // Invalid username or password.
                    HttpContext.Current.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                }
            }
            catch (FormatException)
            {
                // Credentials were not formatted correctly.
                HttpContext.Current.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
            }
            return false;
        }

        /// <summary>
        /// Check that the authorization being provided is valid
        /// </summary>
        /// <param name="username">Discovery Service Username</param>
        /// <param name="password">Discovery Service Password</param>
        private bool CheckPassword(string username, string password)
        {
            // Both expected values must be configured; if either is null or empty, every request
            // is refused.
            if (string.IsNullOrEmpty(_discoveryServiceUsername) || string.IsNullOrEmpty(_discoveryServicePassword)) return false;

            bool usernameMatches = FixedTimeEquals(username, _discoveryServiceUsername);
            bool passwordMatches = FixedTimeEquals(password, _discoveryServicePassword);
            // The non-short-circuit & makes both comparisons run even when the user name already
            // differs.
            return usernameMatches & passwordMatches;
        }

        /// <summary>
        /// Compares the UTF-8 bytes of two strings, looping over every byte of expected whatever
        /// mismatches occur. The work therefore depends on the length of expected rather than on
        /// where the first difference lies.
        /// </summary>
        private static bool FixedTimeEquals(string provided, string expected)
        {
            if (provided == null || expected == null) return false;

            byte[] providedBytes = Encoding.UTF8.GetBytes(provided);
            byte[] expectedBytes = Encoding.UTF8.GetBytes(expected);

            // Starting from the XOR of the lengths makes any length difference nonzero. Comparing
            // ab with abc gives 2 ^ 3 = 1, so the result is false even though the shared bytes
            // match.
            int difference = providedBytes.Length ^ expectedBytes.Length;
            for (int i = 0; i < expectedBytes.Length; i++)
            {
                // Bytes of provided beyond the length of expected are never read. A shorter
                // provided value is padded with zero bytes, and the length term already marks it
                // unequal.
                byte providedByte = i < providedBytes.Length ? providedBytes[i] : (byte)0;
                // OR-ing the XOR of each byte pair keeps any difference. Comparing abd with abc,
                // the last pair gives 0x64 ^ 0x63 = 0x07, so difference ends nonzero.
                difference |= providedByte ^ expectedBytes[i];
            }
            return difference == 0;
        }

        private void SetPrincipal(IPrincipal principal)
        {
            // Sets the identity on the thread and, when an ASP.NET context exists, on the current
            // request too.
            Thread.CurrentPrincipal = principal;
            if (HttpContext.Current != null)
            {
                HttpContext.Current.User = principal;
            }
        }
    }
}
