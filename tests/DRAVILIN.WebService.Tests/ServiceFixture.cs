namespace DRAVILIN.WebService.Tests
{
    using System;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Xml.Linq;
    using Npgsql;
    using Xunit;

    /// <summary>
    /// This binds the "Service" name to a single ServiceFixture that is created once and disposed
    /// after every class in the collection has run.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// Starts the service with start.sh, as the README does, on port 18080, with settings that point its mail at GlobalSmtp
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string MedschemeToken = "test-medscheme-token";
        public const string DiscoveryUsername = "test-discovery";
        public const string DiscoveryPassword = "test-discovery-password";

        /// <summary>
        /// This walks up from the test binaries' directory to the first folder that contains
        /// start.sh.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        public readonly SmtpListener GlobalSmtp = new SmtpListener();

        private const string BaseUrl = "http://127.0.0.1:18080/";
        private readonly HttpClient _http = new HttpClient();
        private readonly Process _service;
        /// <summary>
        /// Reading the service's own Web.config makes the tests use the same database as the
        /// running service.
        /// </summary>
        private readonly string _connectionString = XDocument.Load(Path.Combine(Root, "src/DRAVILIN.WebService/Web.config"))
            .Descendants("add").First(e => (string)e.Attribute("name") == "DRAVILIN").Attribute("connectionString").Value;

        public ServiceFixture()
        {
            // EnvironmentVariables only reach the child process when UseShellExecute is false.
            ProcessStartInfo start = new ProcessStartInfo("bash", Path.Combine(Root, "start.sh")) { UseShellExecute = false };
            start.EnvironmentVariables["PORT"] = "18080";
            _service = Process.Start(start);

            // This polls once a second for up to 180 tries, about three minutes, and fails at once
            // if start.sh exits. A refused connection surfaces through .Result as an
            // AggregateException.
            for (int i = 0; ; i++)
            {
                Assert.False(_service.HasExited, "start.sh stopped");
                Assert.True(i < 180, "the service did not start");
                try
                {
                    if (_http.GetAsync(BaseUrl + "AuthorizationRequest.svc").Result.IsSuccessStatusCode)
                        break;
                }
                catch (AggregateException)
                {
                }
                Thread.Sleep(1000);
            }

            // The upsert lets reruns against an existing database overwrite earlier values instead
            // of failing on the unique name.
            Execute("INSERT INTO settings (name, value) VALUES ('B2BMedschemeTokenInbound', @p0), ('B2BDiscoveryServiceUsername', @p1), ('B2BDiscoveryServicePassword', @p2), " +
                "('SMTPServerHost', '127.0.0.1'), ('SMTPServerPort', @p3), ('SMTPUsername', ''), ('SMTPPassword', '') ON CONFLICT (name) DO UPDATE SET value = EXCLUDED.value",
                MedschemeToken, DiscoveryUsername, DiscoveryPassword, GlobalSmtp.Port.ToString());
        }

        /// <summary>
        /// Inserts a user, a practice, a motivation with its treatment, the new authorisation and the authorisation message
        /// </summary>
        /// <param name="typeOfTreatment">0 chemotherapy, 1 radiotherapy, 2 managed</param>
        /// <param name="practiceSmtpPort">the port of the practice's own SMTP server, or null when it uses the global one</param>
        /// <returns>The message id and the user, who submitted it; the practice's email is the user at practice.example</returns>
        public (int MessageId, string User) InsertAuthorization(int typeOfTreatment, int? practiceSmtpPort = null)
        {
            // A fresh name per call keeps the tests' rows apart in the shared database. It also
            // yields the user and practice email addresses.
            string user = "user" + Guid.NewGuid().ToString("N");
            Execute("INSERT INTO system_users (username, email) VALUES (@p0, @p0 || '@users.example')", user);
            // The practice's own SMTP server is used only when a port is given. Its host is always
            // 127.0.0.1.
            object practice = Execute("INSERT INTO practices (email, use_practice_smtp, smtp_host, smtp_port) VALUES (@p0 || '@practice.example', @p1, '127.0.0.1', @p2) RETURNING id",
                user, practiceSmtpPort != null, practiceSmtpPort);
            object motivation = Execute("INSERT INTO motivations (practice_id, type_of_treatment, patient_initials, patient_surname, patient_id) VALUES (@p0, @p1, 'A', 'Patient', '8001015009087') RETURNING id",
                practice, typeOfTreatment);
            // For radiotherapy, chemoPart is NULL, so the new authorisation is left without a
            // chemo part. Types 0 and 2 both get a chemo_parts row.
            object chemoPart = typeOfTreatment == 1
                ? Execute("INSERT INTO radiotherapy_treatments (motivation_id) VALUES (@p0) RETURNING NULL", motivation)
                : Execute("INSERT INTO chemo_parts (motivation_id) VALUES (@p0) RETURNING id", motivation);
            object newAuth = Execute("INSERT INTO new_authorizations (motivation_id, chemo_part_id, create_user) VALUES (@p0, @p1, @p2) RETURNING id", motivation, chemoPart, user);
            return ((int)Execute("INSERT INTO auth_messages (new_auth_id, create_user, last_changed_user) VALUES (@p0, @p1, @p1) RETURNING id", newAuth, user), user);
        }

        /// <summary>
        /// A value of what is stored for the message: a column of auth_messages a, new_authorizations n, chemo_parts c,
        /// radiotherapy_treatments r or the submitter's system message s, or a count of its message logs
        /// </summary>
        public object Stored(string expression, int messageId)
        {
            // The inner join on new_authorizations yields no row once the message names a missing
            // authorisation, and ExecuteScalar then returns null. The left joins yield DBNull when
            // no row matches.
            return Execute("SELECT " + expression + " FROM auth_messages a JOIN new_authorizations n ON n.id = a.new_auth_id " +
                "LEFT JOIN chemo_parts c ON c.id = n.chemo_part_id LEFT JOIN radiotherapy_treatments r ON r.motivation_id = n.motivation_id " +
                "LEFT JOIN system_messages s ON s.username = a.create_user AND s.message_type = 2 AND s.reference = n.motivation_id::text WHERE a.id = @p0", messageId);
        }

        /// <summary>
        /// Leaves the message's authorisation naming a motivation that is no longer in the system
        /// </summary>
        public void RemoveMotivation(int messageId)
        {
            Execute("UPDATE new_authorizations SET motivation_id = -1 WHERE id = (SELECT new_auth_id FROM auth_messages WHERE id = @p0)", messageId);
        }

        /// <summary>
        /// Leaves the message naming an authorisation that is not in the system
        /// </summary>
        public void RemoveNewAuthorization(int messageId)
        {
            Execute("UPDATE auth_messages SET new_auth_id = -1 WHERE id = @p0", messageId);
        }

        public object Execute(string sql, params object[] values)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(_connectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                // Values bind as @p0, @p1 and so on in argument order. A null is sent as DBNull so
                // it binds as SQL NULL.
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
                // This returns the first column of the first row, or null when there is no row.
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// The example request of the README for this message id
        /// </summary>
        public string Example(string file, int messageId)
        {
            // Matching the trailing "<" replaces the id only where it ends an element. For id 42,
            // "DRAVILIN-1<" becomes "DRAVILIN-42<".
            return File.ReadAllText(Path.Combine(Root, "examples", file)).Replace("DRAVILIN-1<", "DRAVILIN-" + messageId + "<");
        }

        public (HttpStatusCode Status, XDocument Reply) Post(string service, string soapAction, string body, string authorization)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + service) { Content = new StringContent(body, Encoding.UTF8, "text/xml") };
            request.Headers.Add("SOAPAction", "\"" + soapAction + "\"");
            // TryAddWithoutValidation lets deliberately malformed values such as "Basic
            // not-base64!" through unchanged.
            if (authorization != null)
                request.Headers.TryAddWithoutValidation("Authorization", authorization);

            HttpResponseMessage response = _http.SendAsync(request).Result;
            // Every reply, including a 401, is parsed as XML, so a non-XML body throws here.
            return (response.StatusCode, XDocument.Parse(response.Content.ReadAsStringAsync().Result));
        }

        public static string Value(XDocument reply, string element)
        {
            // Only the local name is compared, so namespaces are ignored. The first match in
            // document order wins, and a missing element throws.
            return reply.Descendants().First(e => e.Name.LocalName == element).Value;
        }

        public void Dispose()
        {
            // TERM goes to the bash process running start.sh. The fixture then waits up to 30
            // seconds for it to exit.
            Process.Start("kill", "-TERM " + _service.Id).WaitForExit();
            _service.WaitForExit(30000);
            GlobalSmtp.Dispose();
        }

        private static string FindRoot(string directory)
        {
            // The trailing slash is trimmed so GetDirectoryName moves up a level instead of
            // returning the same folder.
            return File.Exists(Path.Combine(directory, "start.sh")) ? directory : FindRoot(Path.GetDirectoryName(directory.TrimEnd('/')));
        }
    }
}
