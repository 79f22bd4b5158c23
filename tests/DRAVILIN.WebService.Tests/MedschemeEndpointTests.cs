/*
 * Drives Medscheme's authorisation answer endpoint end to end, sharing the one service and
 * database of the "Service" collection. Each test inserts a fresh authorisation, posts the example
 * answer rewritten to its message id with the inbound token as the raw Authorization header, and
 * checks the reply, the stored rows and the mail sent to the practice. Refusals come back with
 * Response DataErrorsExist and an error text in Description.
 */
namespace DRAVILIN.WebService.Tests
{
    using System;
    using System.Net;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;
    using Xunit;

    [Collection("Service")]
    public class MedschemeEndpointTests
    {
        private readonly ServiceFixture _service;

        public MedschemeEndpointTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Passing null explicitly overrides the default token, and the fixture then leaves the
        /// Authorization header out.
        /// </summary>
        private (HttpStatusCode Status, XDocument Reply) Post(string body, string token = ServiceFixture.MedschemeToken)
        {
            return _service.Post("AuthorizationRequest.svc", "http://tempuri.org/IAuthorizationRequest/RequestAuthorization", body, token);
        }

        [Fact]
        public void ApprovedAnswer_IsRecordedOnTheChemotherapyPart_AndTheSubmitterAndPracticeAreTold()
        {
            (int id, string user) = _service.InsertAuthorization(0);
            // GlobalSmtp serves every test in the collection, so only mails arriving after this
            // count belong to this test; Mails gives a fresh copy on each read.
            int mailsBefore = _service.GlobalSmtp.Mails.Count;

            (HttpStatusCode status, XDocument reply) = Post(_service.Example("medscheme-request.xml", id));

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("Successful", ServiceFixture.Value(reply, "Response"));
            Assert.Equal("MS-EVENT-1", ServiceFixture.Value(reply, "MedAidEventNo"));
            Assert.Equal(true, _service.Stored("c.approved", id));
            // The end date that the example answer carries for the event.
            Assert.Equal(new DateTime(2027, 6, 14), _service.Stored("c.end_date", id));
            Assert.Equal("MS-EVENT-1", _service.Stored("n.authorization_number", id));
            Assert.Contains("MS-EVENT-1", (string)_service.Stored("a.content_in", id));
            Assert.EndsWith("Status was approved.", (string)_service.Stored("s.description", id));
            Assert.Equal(false, _service.Stored("s.message_read", id));
            // Seven log lines for this message, against six on the Discovery path; a logged step
            // added or removed changes it.
            Assert.Equal(7L, _service.Stored("(SELECT count(*) FROM message_logs WHERE message_id = a.id)", id));

            string mail = Assert.Single(_service.GlobalSmtp.Mails.GetRange(mailsBefore, _service.GlobalSmtp.Mails.Count - mailsBefore));
            // Sent from the submitter's address to the practice's, both of which
            // InsertAuthorization builds from the same user name.
            Assert.Contains("From: " + user + "@users.example", mail);
            Assert.Contains("To: " + user + "@practice.example", mail);
            Assert.Contains("Subject: B2B Scheme authorization responded with approved status.", mail);
        }

        [Fact]
        public void DeclinedAnswer_IsRecordedOnTheRadiotherapyTreatment_AndMailedThroughThePracticesOwnServer()
        {
            // A second listener whose port InsertAuthorization stores as the practice's own SMTP
            // server, which also turns use_practice_smtp on.
            using (SmtpListener practiceSmtp = new SmtpListener())
            {
                (int id, string user) = _service.InsertAuthorization(1, practiceSmtp.Port);
                int mailsBefore = _service.GlobalSmtp.Mails.Count;
                // Count 1 swaps only the first Status element, and adds the StatusReason that a
                // decline needs; without it the answer is refused with EVE003, as the next test
                // shows.
                string declined = new Regex("<Status>Approved</Status>").Replace(_service.Example("medscheme-request.xml", id),
                    "<Status>Declined</Status><StatusReason>Not a prescribed minimum benefit</StatusReason>", 1);

                (HttpStatusCode status, XDocument reply) = Post(declined);

                Assert.Equal("Successful", ServiceFixture.Value(reply, "Response"));
                Assert.Equal(false, _service.Stored("r.approved", id));
                Assert.Equal("Not a prescribed minimum benefit", _service.Stored("r.status_reason", id));
                Assert.EndsWith("Status was declined.", (string)_service.Stored("s.description", id));
                Assert.Contains("Subject: B2B Scheme authorization responded with declined status.", Assert.Single(practiceSmtp.Mails));
                // No new mail reached the global server.
                Assert.Equal(mailsBefore, _service.GlobalSmtp.Mails.Count);
            }
        }

        [Fact]
        public void MissingOrWrongToken_Is401_AndNothingIsRecorded()
        {
            (int id, string user) = _service.InsertAuthorization(0);

            // No header at all, then a wrong token.
            foreach (string token in new[] { null, "wrong-token" })
            {
                (HttpStatusCode status, XDocument reply) = Post(_service.Example("medscheme-request.xml", id), token);

                Assert.Equal(HttpStatusCode.Unauthorized, status);
                Assert.Equal("DataErrorsExist", ServiceFixture.Value(reply, "Response"));
                Assert.StartsWith("You are not authorized", ServiceFixture.Value(reply, "Description"));
            }
            Assert.Equal(DBNull.Value, _service.Stored("c.approved", id));
            Assert.Equal(DBNull.Value, _service.Stored("a.content_in", id));
        }

        [Fact]
        public void InvalidAnswers_AreRefusedWithTheirErrorCodes()
        {
            (int id, string user) = _service.InsertAuthorization(0);
            string valid = _service.Example("medscheme-request.xml", id);

            // Singleline lets .* run across line breaks, so the whole PrincipalInformation block
            // is removed.
            AssertRefused("Error Code: MAIN02", Regex.Replace(valid, "<PrincipalInformation>.*</PrincipalInformation>", "", RegexOptions.Singleline));
            AssertRefused("Error Code: EVE003", new Regex("<Status>Approved</Status>").Replace(valid, "<Status>Declined</Status>", 1));
            // Drops only the EndDate that closes EventInformation, which gives EVE006.
            AssertRefused("Error Code: EVE006", Regex.Replace(valid, "<EndDate>2027-06-14T00:00:00</EndDate>\\s*</EventInformation>", "</EventInformation>"));
            AssertRefused("Error Code: TAR006", new Regex("<Quantity>6</Quantity>").Replace(valid, "<Quantity>0</Quantity>", 1));
            AssertRefused("Error Code: HDR010 MessageId invalid, no match found", _service.Example("medscheme-request.xml", 0));
            // This id is far above int's maximum of 2147483647, yet it must give the same no-match
            // refusal as id 0.
            AssertRefused("Error Code: HDR010 MessageId invalid, no match found", _service.Example("medscheme-request.xml", 0).Replace("DRAVILIN-0", "DRAVILIN-99999999999"));
            Assert.Equal(DBNull.Value, _service.Stored("c.approved", id));

            // These come last and in this order, since the removals can't be undone for this id: a
            // missing motivation has its own description, and a missing authorisation gives the
            // generic failure.
            _service.RemoveMotivation(id);
            AssertRefused("DRAVILIN removed this authorization request from the system.", valid);

            _service.RemoveNewAuthorization(id);
            AssertRefused("Error Code: HDR010 An internal processing failure occured", valid);
        }

        private void AssertRefused(string description, string body)
        {
            (HttpStatusCode status, XDocument reply) = Post(body);

            // The HTTP status is not checked, only Response and the start of Description.
            Assert.Equal("DataErrorsExist", ServiceFixture.Value(reply, "Response"));
            Assert.StartsWith(description, ServiceFixture.Value(reply, "Description"));
        }
    }
}
