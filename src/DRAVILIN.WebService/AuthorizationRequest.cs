/*
 * Receives an authorization response through a WCF endpoint and validates it. It stores the
 * response against the earlier outbound message it answers, updates the matching chemotherapy or
 * radiotherapy motivation, and emails the practice. RequestAuthorization runs the steps in a fixed
 * order: PreInitializeEndpoint loads settings, including the inbound token; AuthorizedRequest
 * compares the Authorization header to that token; ConfigureEndpoint saves the raw XML, validates
 * the fields and resolves the message id to stored records and a motivation; ProcessDataToSystem
 * applies the update and calls FinalizeTheRequest. The steps share state through instance fields,
 * so each one relies on those before it. The failure branches set DataErrorsExist and a
 * description on _response, which is what the caller receives.
 */
namespace DRAVILIN.WebService
{
    using System;
    using System.Diagnostics;
    using System.Xml;
    using System.Xml.Serialization;
    using System.IO;
    using System.Text;

    using System.Web;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Net;

    using DTO.NAI;
    using DTO.NAI.enumerators;
    using System.Collections.Generic;
    using DRAVILIN.DTO;
    using System.Linq;
    using Global.Extensions;
    using Security;
    using Global;
    using System.Diagnostics.Contracts;
    using System.Reflection;

    /// <summary>
    /// Holds per-call state in fields that the steps fill in turn: settings, token, message id, the
    /// loaded message and authorization, the motivation and the response. Methods that run later
    /// read values that earlier methods assigned.
    /// </summary>
    public class AuthorizationRequest : IAuthorizationRequest
    {
        /// <summary>
        /// Outbound message ids carry this prefix. SaveOrReportXMLInbound and ValidMessageID both
        /// strip it before treating the rest as a numeric database id.
        /// </summary>
        private readonly string _messageIdPrefix = "DRAVILIN-";
        /// <summary>
        /// Passed to the Motivations and SystemMessgesBO constructors.
        /// </summary>
        private readonly bool _debug = true;

        private string _token = "";
        /// <summary>
        /// Set only in ValidMessageID once the id has parsed. Until then it stays 0, which is the
        /// id that log entries written before that point would use.
        /// </summary>
        private int _messageId = 0;

        private AuthMessagesDTO _messageDTO = null;
        private NewAuthorizationsDTO _newAuthDTO = null;
        private List<SettingsDTO> _settings;
        private MotivationsDTO _motivation;

        /// <summary>
        /// Ends with "#" so that appending a log id gives a reference. For example, log id 57
        /// formatted as "{0} {1}" produces "...with reference # 57".
        /// </summary>
        private string _internalFailureMessage = "An internal processing failure occured and we could not process this response. Check audit log, with reference #";
        private RadiotherapyTreatmentDTO _rtDTO = new RadiotherapyTreatmentDTO();
        private ChemoPartTreatmentDTO _ctDTO = new ChemoPartTreatmentDTO();
        private ResponseMessage _response = new ResponseMessage();

        private AuthMessages _authMessages = new AuthMessages();
        private NewAuthorizations _newAuthorizations = new NewAuthorizations();
        private Chemotherapy _chemotherapy = new Chemotherapy();
        private Radiotherapy _radiotherapy = new Radiotherapy();
        private MessageLogs _messageLogs = new MessageLogs();
        private AuditTrails _auditTrail = new AuditTrails();
        private SystemUsers _systemUsers = new SystemUsers();

        private string _smtpHost;
        private int _smtpPort;
        private string _smtpUsername;
        private string _smtpPassword;

        /// <summary>
        /// Static, so every instance shares it. The CreateTraceInfo overloads write to it.
        /// </summary>
        static TraceSource _trace = new TraceSource("DRAVILIN");

        /// <summary>
        /// The response object is returned on every path, and its transactionDetail carries the
        /// outcome. The result of ProcessDataToSystem is not inspected here because its failure
        /// branches already write into _response through BuildErrorMessage.
        /// </summary>
        public ResponseMessage RequestAuthorization(AuthorisationRequest authorisationRequest)
        {
            HttpContext httpContext = HttpContext.Current;

            // Must run first: it creates the response header and detail objects that
            // AuthorizedRequest writes into, and it loads _token, which AuthorizedRequest compares
            // against.
            if (!PreInitializeEndpoint(authorisationRequest))
                return _response;

            if (!AuthorizedRequest(httpContext))
            {
                // Adds HTTP 401 on top of the DataErrorsExist body that AuthorizedRequest already
                // set.
                SetUnauthorizedResponse();
                return _response;
            }

            // Replaces the response header and detail with fresh objects, then saves, validates
            // and resolves the request. On success, _messageId, _messageDTO, _newAuthDTO and
            // _motivation are all populated for ProcessDataToSystem.
            if (!ConfigureEndpoint(authorisationRequest))
                return _response;
             
            _messageLogs.CreateMessageLogs(new MessageLogsDTO(_messageId, "The Medscheme NAI service endpoint received a request. The request initialized and passed validation, continuing.", true));
            _auditTrail.CreateMessageLogs(string.Format("Medscheme NAI Endpoint RequestAuthorization passed validation. Message id {0}.", _messageId));
  
            ProcessDataToSystem(authorisationRequest);

            _messageLogs.CreateMessageLogs(new MessageLogsDTO(_messageId, "The Medscheme NAI request processing is now complete. Response header returned to sender.", true));
            _auditTrail.CreateMessageLogs(string.Format("The Medscheme NAI Endpoint RequestAuthorization is now complete. Returning header data to sender. Message id {0}.", _messageId));

            return _response;
        }

        /// <summary>
        /// Sets the HTTP status on the outgoing WCF message through its properties. The serialized
        /// ResponseMessage body is still returned alongside it.
        /// </summary>
        private void SetUnauthorizedResponse()
        {
            HttpResponseMessageProperty httpResponse = new HttpResponseMessageProperty
            {
                StatusCode = HttpStatusCode.Unauthorized,
                StatusDescription = "Unauthorized"
            };

            OperationContext.Current.OutgoingMessageProperties[HttpResponseMessageProperty.Name] = httpResponse;
        }

        /// <summary>
        /// Builds an initial empty response so that later failure branches have a transactionDetail
        /// to write into. It then loads all settings and picks named values out of them.
        /// </summary>
        private bool PreInitializeEndpoint(AuthorisationRequest data)
        {
            RoutingHeader routingHeader = new RoutingHeader();
            TransactionDetail transactionDetail = new TransactionDetail();

            _response.routingHeader = routingHeader;
            _response.transactionDetail = transactionDetail;
            routingHeader.TransactionTimestamp = DateTime.Now;
            transactionDetail.Description = "";

            try
            {

                /*
                 * AuditTrail is a series of logs written to rolling audit tables with series summaries of what the service has processed
                 * MessageLogs is more detailed logging specifically for the FIH messages portal, partial logs again for technical purposes
                 */
                _auditTrail.CreateMessageLogs("Medscheme NAI Endpoint RequestAuthorization. Initializing data to start processing.");

                _settings = InitializeSetting();
                // Setting names are matched ignoring case. A missing setting leaves the token
                // empty, and AuthorizedRequest then rejects every call.
                _token = _settings.Where(w => w.Name.Equals("B2BMedschemeTokenInbound", StringComparison.OrdinalIgnoreCase)).FirstOrDefault() != null ? _settings.Where(w => w.Name.Equals("B2BMedschemeTokenInbound", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().Value : "";

                _smtpHost = _settings.Where(w => w.Name.Equals("SMTPServerHost", StringComparison.OrdinalIgnoreCase)).FirstOrDefault() != null ? _settings.Where(w => w.Name.Equals("SMTPServerHost", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().Value : "";
                // A missing port setting yields 0. A present but non-numeric value makes
                // Convert.ToInt32 throw, which the catch below turns into a DataErrorsExist
                // response carrying the exception message.
                _smtpPort = _settings.Where(w => w.Name.Equals("SMTPServerPort", StringComparison.OrdinalIgnoreCase)).FirstOrDefault() != null ? Convert.ToInt32(_settings.Where(w => w.Name.Equals("SMTPServerPort", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().Value) : 0;
                _smtpUsername = _settings.Where(w => w.Name.Equals("SMTPUsername", StringComparison.OrdinalIgnoreCase)).FirstOrDefault() != null ? _settings.Where(w => w.Name.Equals("SMTPUsername", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().Value : "";
                _smtpPassword = _settings.Where(w => w.Name.Equals("SMTPPassword", StringComparison.OrdinalIgnoreCase)).FirstOrDefault() != null ? _settings.Where(w => w.Name.Equals("SMTPPassword", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().Value : "";
            }
            catch(Exception error)
            {
                string errorMsg = error.Message;

                _auditTrail.CreateMessageLogs(string.Format("RequestAuthorization failed. Error: {0}", errorMsg));

                // Any exception from loading settings ends up here, and RequestAuthorization
                // returns the response without checking authorization.
                _response.transactionDetail.Response = MessageResponseTransactionDetailTransactionResponse.DataErrorsExist;
                _response.transactionDetail.Description = errorMsg;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts a fresh response header, so the routing fields set below go out only when
        /// everything before them passes. Order matters: the raw XML is stored first so that it is
        /// kept even if validation then fails, and validation fills _newAuthDTO, which the
        /// motivation lookup needs.
        /// </summary>
        private bool ConfigureEndpoint(AuthorisationRequest data)
        {
            RoutingHeader routingHeader = new RoutingHeader();
            TransactionDetail transactionDetail = new TransactionDetail();

            _response.routingHeader = routingHeader;
            _response.transactionDetail = transactionDetail;
            routingHeader.TransactionTimestamp = DateTime.Now;
            transactionDetail.Description = "";

            /* Setup and initial checks */

            if (!SaveOrReportXMLInbound(data))
            {
                /* Last resort fail patient processing
                 * The message being returned here is set in the SaveOrReportXMLInbound Method and
                 * cannot be logged as to who the failure belongs to
                 */
                return false;
            }

            /* Start Data Testing and Validation */

            if (!ValidDataSubmitted(data))
            {
                // The description was filled in by BuildErrorMessage during validation and is
                // appended to the audit line.
                string msg = _response.transactionDetail?.Description ?? "";

                _auditTrail.CreateMessageLogs("NAI Medscheme endpoint initializing not possible because submitted data not complete." + msg);
                return false;
            }

            /* Written to outbound routing header if no errors, and built before we start a motivation update */

            routingHeader.MedAidEventNo = data.RoutingHeader.MedAidEventNo;
            // Copies the caller's identifiers back into the outbound header so the sender can
            // correlate the reply. The message id field has a different name on each side.
            routingHeader.MedicalSchemeMessageId = data.RoutingHeader.MedschemeMessageId;
            routingHeader.CallerReferenceNo = data.RoutingHeader.CallerReferenceNo;
            routingHeader.TransactionType = data.RoutingHeader.TransactionType;

            try
            {
                // Looks up the motivation by the motivation id, chemo part id and creating user
                // stored on the authorization that the message id resolved to.
                _motivation = (new Motivations(_debug)).GetMotivation(_newAuthDTO.MotivationId, _newAuthDTO.ChemoPartId, _newAuthDTO.CreateUser);

                if(_motivation == null)
                {
                    // A null motivation is reported as a data error whose description treats the
                    // request as complete. ProcessDataToSystem is then skipped.
                    _response.transactionDetail.Response = MessageResponseTransactionDetailTransactionResponse.DataErrorsExist;
                    _response.transactionDetail.Description = "DRAVILIN removed this authorization request from the system. The request is considered to be complete.";

                    return false;
                }
            }
            catch (Exception e)
            {
                string errorMsg = e.Message;

                _auditTrail.CreateMessageLogs(string.Format("RequestAuthorization failed. Error: {0}", errorMsg));

                _response.transactionDetail.Response = MessageResponseTransactionDetailTransactionResponse.DataErrorsExist;
                _response.transactionDetail.Description = errorMsg;
                return false;
            }

            return true;
        }

        private List<SettingsDTO> InitializeSetting()
        {
            Settings settings = new Settings();
            // Fetches every setting in a single call, and PreInitializeEndpoint searches the
            // resulting list by name.
            List<SettingsDTO> lstSettings = settings.GetAll();

            return lstSettings;
        }

        /// <summary>
        /// Accepts the request only when the whole Authorization header equals the configured token
        /// exactly, using case-sensitive ordinal comparison. There are three rejection cases: no
        /// token configured, a header that does not match, or a missing or empty header. Each
        /// writes its own audit line before the shared failure response.
        /// </summary>
        private bool AuthorizedRequest(HttpContext httpContext)
        {
            /* Token is returned from the header of the request */
            string authorizationInbound = httpContext.Request.Headers["Authorization"];
            
            if (string.IsNullOrEmpty(_token))
            {
                _auditTrail.CreateMessageLogs("B2B inbound token setting is not configured. Endpoint processing abandoned.");
            }
            else if (!string.IsNullOrEmpty(authorizationInbound))
            {
                if (authorizationInbound.Equals(_token))
                    return true;

                _auditTrail.CreateMessageLogs("B2B inbound authorization header value does not match the expected token. Endpoint processing abandoned.");
            }
            else 
            {
                _auditTrail.CreateMessageLogs("B2B inbound authorization header is null or empty. Endpoint processing abandoned.");
            }

            // Relies on PreInitializeEndpoint having created transactionDetail on _response.
            _response.transactionDetail.Response = MessageResponseTransactionDetailTransactionResponse.DataErrorsExist;
            _response.transactionDetail.Description = "You are not authorized to use this service. contact support@helpdesk.example";

            _auditTrail.CreateMessageLogs("Request failed to provide valid authorization token. Endpoint processing abandoned.");

            return false;
        }

        /// <summary>
        /// Field checks run before the message id lookup, so RoutingHeader is known to be non-null
        /// when ValidMessageID reads it.
        /// </summary>
        private bool ValidDataSubmitted(AuthorisationRequest data)
        {
            if (!ValidRequiredFields(data))
                return false;

            if (!ValidMessageID(data))
                return false;

            return true;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins. Each one returns the result of
        /// BuildErrorMessage, which records the error code and always returns false. Providers and
        /// ICD10 codes must be present and non-empty. Tariff and Nappi lists may be null, but every
        /// entry that is present is checked.
        /// </summary>
        private bool ValidRequiredFields(AuthorisationRequest data)
        {
            if (data.RoutingHeader == null)
                return BuildErrorMessage("Routing Header required", "MAIN01");
            if (data.RoutingHeader.TransactionTimestamp == null)
                return BuildErrorMessage("Invalid or missing transaction timestamp", "HDR004");
            if (string.IsNullOrEmpty(data.RoutingHeader.MedAidAdministrator))
                return BuildErrorMessage("MedAidAdministrator required", "HDR005");
            if (string.IsNullOrEmpty(data.RoutingHeader.MessageId))
                return BuildErrorMessage("MessageId required", "HDR010");

            if (data.PrincipalInformation == null)
                return BuildErrorMessage("Principal Member Information required", "MAIN02");
            if (string.IsNullOrEmpty(data.PrincipalInformation.policyNumber))
                return BuildErrorMessage("policy number required", "MEM001");
            if (string.IsNullOrEmpty(data.PrincipalInformation.schemeOptionCode))
                return BuildErrorMessage("SchemaCode required", "MEM003");

            if (data.EventInformation == null)
                return BuildErrorMessage("Event Information required", "MAIN04");

            // A declined event without a reason is rejected. Other statuses need no reason.
            if (data.EventInformation.Status == ParStatusEnum.Declined)
            {
                /* If status is declined we want reasons for the decline via error codes */
                if (string.IsNullOrEmpty(data.EventInformation.StatusReason))
                    return BuildErrorMessage("Status reason required for declined status", "EVE003");
            }

            // Each date is checked by formatting it with ToString and parsing it back with
            // DateTime.TryParse. testDate is only a discard target that later checks reuse.
            if (!DateTime.TryParse(data.EventInformation.StartDate.ToString(), out DateTime testDate))
                return BuildErrorMessage("Start Date required", "EVE005");
            if (!DateTime.TryParse(data.EventInformation.EndDate.ToString(), out testDate))
                return BuildErrorMessage("End Date required", "EVE006");

            if (data.Providers == null)
                return BuildErrorMessage("At least one provider is required", "MAIN05");
            // An empty provider list gets the same code and message as a null one.
            if (data.Providers.Count() < 1)
                return BuildErrorMessage("At least one provider is required", "MAIN05");
            foreach (AuthorisationRequestProvider provider in data.Providers)
            {
                if (string.IsNullOrEmpty(provider.PracticeNo))
                    return BuildErrorMessage("Practice Number required", "PRV0001");
            }

            // A null or empty ICD10 list reports MAIN04 with the same text used for missing event
            // information.
            if (data.AuthorisationICD10Code == null)
                return BuildErrorMessage("Event Information required", "MAIN04");
            if (data.AuthorisationICD10Code.Count() < 1)
                return BuildErrorMessage("Event Information required", "MAIN04");
            foreach (AuthorisationICD10Code code in data.AuthorisationICD10Code)
            {
                if (string.IsNullOrEmpty(code.Code))
                    return BuildErrorMessage("Code required", "ICD001");

                if (code.Status == StatusEnum.Declined)
                {
                    /* If status is declined we want reasons for the decline via error codes */
                    if (string.IsNullOrEmpty(code.StatusReason))
                        return BuildErrorMessage("Status reason required for declined status", "ICD004");
                }
            }

            if (data.AuthorisationTariffCode != null)
            {
                foreach (AuthorisationTarrifCode tarif in data.AuthorisationTariffCode)
                {
                    if (string.IsNullOrEmpty(tarif.Code))
                        return BuildErrorMessage("Tariff code required", "TAR001");

                    if (tarif.Status == StatusEnum.Declined)
                    {
                        /* If status is declined we want reasons for the decline via error codes */
                        if (string.IsNullOrEmpty(tarif.StatusReason))
                            return BuildErrorMessage("Status reason required for declined status", "TAR005");
                    }

                    // Quantity must be at least 1, so 0 or any negative value fails with TAR006.
                    if (tarif.Quantity < 1)
                        return BuildErrorMessage("Quantity not provided", "TAR006");
                    if (!DateTime.TryParse(tarif.StartDate.ToString(), out testDate))
                        return BuildErrorMessage("Start Date required", "TAR007");
                    if (!DateTime.TryParse(tarif.EndDate.ToString(), out testDate))
                        return BuildErrorMessage("End Date required", "TAR008");
                }
            }

            if (data.AuthorisationNappiCode != null)
            {
                foreach (AuthorisationNappiCode nappi in data.AuthorisationNappiCode)
                {
                    if (string.IsNullOrEmpty(nappi.Code))
                        return BuildErrorMessage("Nappi code required", "NAP001");

                    if (nappi.Status == StatusEnum.Declined)
                    {
                        /* If status is declined we want reasons for the decline via error codes */
                        if (string.IsNullOrEmpty(nappi.StatusReason))
                            return BuildErrorMessage("Status reason required for declined status", "NAP004");
                    }

                    // Same quantity rule as for tariffs: values below 1 fail with NAP005.
                    if (nappi.Quantity < 1)
                        return BuildErrorMessage("Quantity not provided", "NAP005");
                    if (!DateTime.TryParse(nappi.StartDate.ToString(), out testDate))
                        return BuildErrorMessage("Start Date required", "NAP006");
                    if (!DateTime.TryParse(nappi.EndDate.ToString(), out testDate))
                        return BuildErrorMessage("End Date required", "NAP007");

                }
            }

            /* At this point we have validated and are good to go */

            return true;
        }

        /// <summary>
        /// Resolves the message id in two stages: the stored auth message, then the new
        /// authorization it points to. Both are kept in fields for the motivation lookup and for
        /// FinalizeTheRequest. For example, if the remainder after the prefix is trimmed is "123",
        /// Convert.ToInt32 yields 123, and that value keys the lookup.
        /// </summary>
        private bool ValidMessageID(AuthorisationRequest data)
        {
            string id = data.RoutingHeader.MessageId;
            id = StringExtensions.TrimStart(id, _messageIdPrefix);
            // Reports the same HDR010 code as the other message id failures below.
            if (!StringExtensions.IsNumeric(id))
                return BuildErrorMessage("MessageId invalid, no match found", "HDR010");

            /* We have a valid number in the string */

            _messageId = Convert.ToInt32(id);  

            /* Get the original auth (message) from the database via this number */

            _messageDTO = _authMessages.GetAuthorizationMessage(_messageId);

            if (_messageDTO == null)
                return BuildErrorMessage(string.Format("MessageId could not be matched to our database. Id provided ({0})", _messageId), "HDR010");

            /* We do so get the authorisation */

            _newAuthDTO = _newAuthorizations.GetNewAuthorization(_messageDTO.NewAuthId);
            // A message whose authorization record is missing is logged to the message log. The id
            // of that log entry is returned to the caller as the reference number.
            if (_newAuthDTO == null)
            {

                string msg = string.Format("NAI Medscheme Endpoint Authorization Request. Validate MessageID. New Authorization Data for ID {0} not found! Service will not process this.", _messageDTO.NewAuthId);
                
                /* Record this in the site logs */
                _auditTrail.CreateMessageLogs(msg);

                /* Last write of log to db */
                int errorLogId = _messageLogs.CreateMessageLogs(new MessageLogsDTO(_messageId, msg, true));

                return BuildErrorMessage(string.Format("{0} {1}", _internalFailureMessage, errorLogId), "HDR010");
            }

            return true;
        }

        /// <summary>
        /// Formats the code ahead of the text and writes the result to the audit trail and the
        /// response. For example, ("MessageId required", "HDR010") gives "Error Code: HDR010
        /// MessageId required", while an empty code leaves only the message. It always returns
        /// false so that callers can return its result directly.
        /// </summary>
        private bool BuildErrorMessage(string message, string errorCode)
        {
            string errorMessage = string.IsNullOrEmpty(errorCode) ? "" : string.Format("Error Code: {0} ", errorCode);
            string msg = errorMessage + message;

            /* Write this to audit trail classic file */
            _auditTrail.CreateMessageLogs(msg);

            _response.transactionDetail.Response = MessageResponseTransactionDetailTransactionResponse.DataErrorsExist;
            _response.transactionDetail.Description = msg;

            return false;
        }

        /// <summary>
        /// Chooses the update by the motivation's treatment type. The two checks are independent
        /// ifs, so a type that is neither skips straight to FinalizeTheRequest. Any update failure
        /// or exception returns before FinalizeTheRequest, so no email or status update is sent in
        /// that case.
        /// </summary>
        private bool ProcessDataToSystem(AuthorisationRequest data)
        {
            if (_motivation.TypeOfTreatment == TreatmentTypeEnum.Chemotherapy)
            {
                try
                {
                    if(!UpdateChemotherapy(data))
                    {
                        string msg = string.Format("NAI Medscheme Endpoint RequestAuthorization. ProcessDataToSystem. Chemotherapy Part update. Could not update motivation id {0}, chemoPart ID {1}! Critical Failure. Data written to B2B audit log.", _newAuthDTO.MotivationId, _newAuthDTO.ChemoPartId);

                        _auditTrail.CreateMessageLogs(msg);

                        /* Last write of log to db */
                        int errorLogId = _messageLogs.CreateMessageLogs(new MessageLogsDTO(_messageId, msg, true));

                        return BuildErrorMessage(string.Format("{0} {1}", _internalFailureMessage, errorLogId), "HDR010");
                    }

                    _messageLogs.CreateMessageLogs(new MessageLogsDTO(_messageId, "NAI chemotherapy data was succesfully updated in the system. Continuing to finalize authorization details and correspondence.", true));
                }
                catch (Exception e)
                {
                    string msg = string.Format("NAI Medscheme Endpoint RequestAuthorization. ProcessDataToSystem. Chemotherapy Part update. Could not update motivation id {0}, chemoPart ID {1}! Critical Failure. Data written to B2B audit log.", _newAuthDTO.MotivationId, _newAuthDTO.ChemoPartId);

                    // Appends the full exception text, including the stack trace, to the logged
                    // message. The caller receives only the reference number.
                    msg += " Exception: " + e.ToString();

                    // Record this in the site logs 
                    _auditTrail.CreateMessageLogs(msg);

                    // Last write of log to db 
                    int errorLogId = _messageLogs.CreateMessageLogs(new MessageLogsDTO(_messageId, msg, true));

                    return BuildErrorMessage(string.Format("{0} {1}", _internalFailureMessage, errorLogId), "HDR010");
                }
            }

            if (_motivation.TypeOfTreatment == TreatmentTypeEnum.Radiotherapy)
            {
                try
                {
                    if (!UpdateRadiotherapy(data))
                    {
                        string msg = string.Format("NAI Medscheme Endpoint RequestAuthorization. ProcessDataToSystem. Radiotherapy update. Could not update radiotherapy motivation id {0}! Critical Failure. Data written to event log.", _newAuthDTO.MotivationId);

                        _auditTrail.CreateMessageLogs(msg);

                        /* Last write of log to db */
                        int errorLogId = _messageLogs.CreateMessageLogs(new MessageLogsDTO(_messageId, msg, true));

                        return BuildErrorMessage(string.Format("{0} {1}", _internalFailureMessage, errorLogId), "HDR010");
                    }

                    _messageLogs.CreateMessageLogs(new MessageLogsDTO(_messageId, "NAI radiotherapy data was succesfully updated in the system. Continuing to finalize authorization details and correspondence.", true));
                }
                catch (Exception e)
                {
                    string msg = string.Format("NAI Medscheme Endpoint RequestAuthorization. ProcessDataToSystem. Radiotherapy update. Could not update radiotherapy motivation id {0}! Critical Failure. Data written to B2B audit log.", _newAuthDTO.MotivationId);

                    msg += " Exception: " + e.ToString();

                    // Record this in the site logs 
                    _auditTrail.CreateMessageLogs(msg);

                    // Last write of log to db 
                    int errorLogId = _messageLogs.CreateMessageLogs(new MessageLogsDTO(_messageId, msg, true));

                    return BuildErrorMessage(string.Format("{0} {1}", _internalFailureMessage, errorLogId), "HDR010");
                }
            }

            FinalizeTheRequest(data);

            return true;
        }

        /// <summary>
        /// Delegates to MotivationTreatment, handing over the request, the response, both loggers
        /// and the loaded authorization.
        /// </summary>
        private bool UpdateChemotherapy(AuthorisationRequest data)
        {
            MotivationTreatment motn = new MotivationTreatment();

            if (!motn.UpdateChemotherapyTreatment(data, _response, _messageLogs, _auditTrail, _newAuthDTO))
                return false;

            return true;
        }

        private bool UpdateRadiotherapy(AuthorisationRequest data)
        {
            MotivationTreatment motn = new MotivationTreatment();

            if (!motn.UpdateRadiotherapyTreatment(data, _response, _messageLogs, _auditTrail, _newAuthDTO))
                return false;

            return true;
        }

        /// <summary>
        /// Treats only Approved as approved, so Declined or any other event status is reported as
        /// "declined". Sends the practice an email, then stores the event number as the
        /// authorization number. Finally it rewrites the submitter's system message and marks it
        /// unread.
        /// </summary>
        private bool FinalizeTheRequest(AuthorisationRequest data)
        {
            _auditTrail.CreateMessageLogs("NAI Medscheme - Sedding email to practice.");

            bool approved = data.EventInformation.Status == ParStatusEnum.Approved;
            string notificationStatus = "approved";
            if (!approved)
                notificationStatus = "declined";

            GlobalStuff gs = new GlobalStuff();

            string subject = string.Format("{0} responded with {1} status.", "B2B Scheme authorization", notificationStatus);

            string message =
                "Response from B2B Authorization.<br/><br/>" +
                "Your authorization for patient " + _motivation.PatientInitials + " " + _motivation.PatientSurname +
                ", passport/id " + _motivation.PatientID +
                ", submission with id " + _messageId +
                " was returned with " + notificationStatus + " status.<br/>" +
                "Full details may be found in the Authorization System.<br/><br/>" +
                "DRAVILIN online system";

            // The sender address is the email of the user who last changed the auth message.
            string fromAddress = _systemUsers.GetUserEmail(_messageDTO.LastChangedUser);

            // A practice flagged to use its own SMTP server sends through those details. Otherwise
            // the server settings loaded in PreInitializeEndpoint are used.
            if(_motivation.PracticeUsePracticeSMTP)
            {
                gs.SendEMail(fromAddress, _motivation.PracticeSMTPHost, _motivation.PracticeSMTPPort, _motivation.PracticeSMTPUsername, _motivation.PracticeSMTPPassword, new List<string>() { _motivation.PracticeEmail }, subject, message, null, null);
            }
            else
            {
                gs.SendEMail(fromAddress, _smtpHost, _smtpPort, _smtpUsername, _smtpPassword, new List<string>() { _motivation.PracticeEmail }, subject, message, null, null);
            }

            _messageLogs.CreateMessageLogs(new MessageLogsDTO(_messageId, "Practice was notified via email of NAI " + notificationStatus + " status.", true));
            _messageLogs.CreateMessageLogs(new MessageLogsDTO(_messageId, "Updating the authorization number.", true));
            
            // The MedAidEventNo from the routing header becomes the authorization number on the
            // new authorization record.
            _newAuthorizations.UpdateNewAuthorizationAuthorizationFromResponse(_messageDTO.NewAuthId, data.RoutingHeader.MedAidEventNo);

            _messageLogs.CreateMessageLogs(new MessageLogsDTO(_messageId, "Logging the status in the system message log for the submitter.", true));

            /* msg for user */

            SystemMessgesBO systemMesBO = new SystemMessgesBO(_debug);
            // Looks up the existing message for the user who created the auth message, keyed by
            // the motivation id as a string. Its description and read flag are then overwritten
            // and saved.
            SystemMessageDTO systemMesDTO = systemMesBO.GetSystemMessage(_messageDTO.CreateUser, 2, _newAuthDTO.MotivationId.ToString());
            string systemMsg = "Patient authorization with id/passport " + _motivation.PatientID + " is now complete. Status was " + notificationStatus + ".";
            systemMesDTO.Description = systemMsg;
            systemMesDTO.MessageRead = false;
            systemMesBO.UpdateSystemMessage(systemMesDTO);

            return true;
        }

        /// <summary>
        /// Writes the exception as error data with event id 1, then closes the shared static trace
        /// source.
        /// </summary>
        private void CreateTraceInfo(Exception e)
        {
            _trace.TraceData(TraceEventType.Error, 1 /*id*/, e);
            _trace.Close();
        }

        private static void CreateTraceInfo(TraceEventType traceEventType, string message)
        {
            _trace.TraceData(traceEventType, 1 /*id*/, message);

            _trace.Close();
        }

        /// <summary>
        /// Depth-first search that checks each node before its children and returns the first node
        /// whose Name equals nodeName, compared case-sensitively. For example, searching "b" in
        /// &lt;a&gt;&lt;b/&gt;&lt;/a&gt; fails on a, descends into a's children and returns b. An
        /// empty list, or no match, returns null.
        /// </summary>
        private XmlNode FindNode(XmlNodeList list, string nodeName)
        {
            if (list.Count > 0)
            {
                foreach (XmlNode tmpNode in list)
                {
                    //Located the match
                    if (tmpNode.Name.Equals(nodeName))
                        return tmpNode;
                    //Located a node with children
                    if (tmpNode.HasChildNodes)
                    {
                        XmlNode xnTmp = FindNode(tmpNode.ChildNodes, nodeName);
                        if (xnTmp != null)
                            return xnTmp;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Serializes the request back to XML and stores it as the inbound content of the auth
        /// message whose id it carries. A null header, an empty id, a non-numeric remainder after
        /// trimming, or a failed update all fall through to the audit entry and an HDR010 error.
        /// </summary>
        private bool SaveOrReportXMLInbound(AuthorisationRequest authorisationRequest)
        {
            // Convert the authorisationRequest to an XML doc
            MemoryStream ms = new MemoryStream();
            XmlSerializer serializer = new XmlSerializer(authorisationRequest.GetType());
            serializer.Serialize(ms, authorisationRequest);

            // The serialized bytes are decoded as UTF-8 to get the string that is stored and also
            // written into the audit line.
            string inboundXml = System.Text.Encoding.UTF8.GetString(ms.ToArray());

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(inboundXml);

            string messageID = authorisationRequest.RoutingHeader?.MessageId;

            if (!string.IsNullOrEmpty(messageID))
            {
                AuthMessages auth = new AuthMessages();

                // Trim the prefix from the message
                messageID = StringExtensions.TrimStart(messageID, _messageIdPrefix);


                if (StringExtensions.IsNumeric(messageID))
                {

                    bool success = auth.UpdateAuthorizationMessageContentIn(Convert.ToInt32(messageID), inboundXml);

                    /* We successfully updated authmessage.Content */
                    if (success)
                        return true;
                }
            }

            /* Record this in the site logs.
            We were unable to find a message ID in the xml. 
            The message ID is a required field and should never be missing */

            _auditTrail.CreateMessageLogs("No valid [MessageId] node found in xml. We cannot update message xml log.[" + inboundXml + "]");

            // If the id was present, the value shown here is the one after the prefix was trimmed.
            return BuildErrorMessage("MessageId invalid, no match found. Id provided (" + messageID + ")", "HDR010");
        }
    }
}
