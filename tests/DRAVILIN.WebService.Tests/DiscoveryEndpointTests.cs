/*
 * Drives Discovery's treatment plan endpoint end to end: each test inserts a fresh authorisation,
 * posts the example request rewritten to its message id, then checks the SOAP reply and the rows
 * read back through ServiceFixture.Stored. The "Service" collection shares one running service and
 * database across test classes, so the tests rely on the unique user and id that each insert
 * makes.
 */
namespace DRAVILIN.WebService.Tests
{
    using System;
    using System.Net;
    using System.Text;
    using System.Xml.Linq;
    using Xunit;

    [Collection("Service")]
    public class DiscoveryEndpointTests
    {
        private static readonly string Credentials = Basic(ServiceFixture.DiscoveryUsername, ServiceFixture.DiscoveryPassword);

        private readonly ServiceFixture _service;

        public DiscoveryEndpointTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// HTTP Basic form: "Basic " followed by the Base64 of the UTF-8 text "username:password".
        /// </summary>
        private static string Basic(string username, string password)
        {
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
        }

        private (HttpStatusCode Status, XDocument Reply) Post(string body, string authorization = null)
        {
            // Null falls back to the valid credentials, while an empty string is still sent, as an
            // empty Authorization header.
            return _service.Post("DiscoveryAuthRequest.svc", "http://schemas.discovery.co.za/oncologytreatmentplan/v2/IDiscoveryAuthRequest/TreatmentPlan", body, authorization ?? Credentials);
        }

        /// <summary>
        /// Type 2, managed, gets a chemotherapy part from InsertAuthorization, so the decision is
        /// expected in chemo_parts.
        /// </summary>
        [Fact]
        public void ApprovedPlan_IsRecordedOnTheManagedChemotherapyPart_AndTheSubmitterIsTold()
        {
            (int id, string user) = _service.InsertAuthorization(2);

            (HttpStatusCode status, XDocument reply) = Post(_service.Example("discovery-request.xml", id));

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("0", ServiceFixture.Value(reply, "Code"));
            Assert.Equal(true, _service.Stored("c.approved", id));
            Assert.Equal("DH-REFERENCE-1", _service.Stored("n.authorization_number", id));
            Assert.Contains("DH-REFERENCE-1", (string)_service.Stored("a.content_in", id));
            Assert.EndsWith("Status was approved.", (string)_service.Stored("s.description", id));
            // Six log lines for this message; a logged step added to or removed from the service
            // changes this count.
            Assert.Equal(6L, _service.Stored("(SELECT count(*) FROM message_logs WHERE message_id = a.id)", id));
        }

        /// <summary>
        /// Type 1 inserts a radiotherapy treatment and no chemotherapy part. StatusCode 3 instead
        /// of 0 makes a decline, which is still acknowledged with code 0.
        /// </summary>
        [Fact]
        public void DeclinedPlan_IsRecordedOnTheRadiotherapyTreatment()
        {
            (int id, string user) = _service.InsertAuthorization(1);

            (HttpStatusCode status, XDocument reply) = Post(_service.Example("discovery-request.xml", id).Replace("<StatusCode>0</StatusCode>", "<StatusCode>3</StatusCode>"));

            Assert.Equal("0", ServiceFixture.Value(reply, "Code"));
            Assert.Equal(false, _service.Stored("r.approved", id));
            Assert.EndsWith("Status was declined.", (string)_service.Stored("s.description", id));
        }

        [Fact]
        public void MissingOrWrongCredentials_Are401_AndNothingIsRecorded()
        {
            (int id, string user) = _service.InsertAuthorization(2);

            // An empty header, a wrong password, the right secret under another scheme, and a
            // Basic value that is not Base64.
            foreach (string authorization in new[] { "", Basic(ServiceFixture.DiscoveryUsername, "wrong"), "Bearer " + ServiceFixture.DiscoveryPassword, "Basic not-base64!" })
            {
                (HttpStatusCode status, XDocument reply) = Post(_service.Example("discovery-request.xml", id), authorization);

                Assert.Equal(HttpStatusCode.Unauthorized, status);
                Assert.Equal("AUTH01", ServiceFixture.Value(reply, "Code"));
            }
            // The inserted rows start with NULL in these columns, so DBNull shows that no refused
            // request wrote anything.
            Assert.Equal(DBNull.Value, _service.Stored("c.approved", id));
            Assert.Equal(DBNull.Value, _service.Stored("n.authorization_number", id));
        }

        [Fact]
        public void InvalidPlans_AreRefusedWithTheirErrorCodes()
        {
            (int id, string user) = _service.InsertAuthorization(2);
            string valid = _service.Example("discovery-request.xml", id);

            AssertRefused("MAIN02", valid.Replace("<B2BCorrelationID>DH-CORRELATION-1</B2BCorrelationID>", ""));
            // Id 0 makes the body name DRAVILIN-0, which matches no auth_messages row.
            AssertRefused("HDR010", _service.Example("discovery-request.xml", 0));
            Assert.Equal(DBNull.Value, _service.Stored("c.approved", id));

            // The removals can't be undone for this id, so they come last: first only the
            // motivation is gone (OP01), then the authorisation too (MAIN03).
            _service.RemoveMotivation(id);
            AssertRefused("OP01", valid);

            _service.RemoveNewAuthorization(id);
            AssertRefused("MAIN03", valid);
        }

        private void AssertRefused(string code, string body)
        {
            // Only the reply code is checked, not the HTTP status.
            Assert.Equal(code, ServiceFixture.Value(Post(body).Reply, "Code"));
        }
    }
}
