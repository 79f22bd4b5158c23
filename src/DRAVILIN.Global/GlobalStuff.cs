/*
 * Holds two shared helpers: one sends an HTML email over SMTP, and the other turns an object into
 * a JSON string.
 */
namespace DRAVILIN.Global
{
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Mail;
    using System.Web.Script.Serialization;

    public class GlobalStuff
    {
        /// <summary>
        /// Sends an HTML email through the SMTP server given, logging in where a username is set
        /// </summary>
        public void SendEMail(string fromAddress, string host, int port, string username, string password, List<string> toAddresses, string subject, string htmlBody, List<Attachment> attachments, List<string> ccAddresses)
        {
            // The using blocks dispose the message and the client after sending. Disposing the
            // message also disposes the attachments passed in, so a caller can't reuse them
            // afterwards.
            using (MailMessage mail = new MailMessage { From = new MailAddress(fromAddress), Subject = subject, Body = htmlBody, IsBodyHtml = true })
            using (SmtpClient client = new SmtpClient(host, port))
            {
                toAddresses.ForEach(mail.To.Add);
                // The Cc addresses and attachments may be null, but toAddresses must not be.
                ccAddresses?.ForEach(mail.CC.Add);
                attachments?.ForEach(mail.Attachments.Add);

                // A null or empty username leaves the client without credentials, so the server is
                // reached without logging in.
                if (!string.IsNullOrEmpty(username))
                    client.Credentials = new NetworkCredential(username, password);

                client.Send(mail);
            }
        }

        public string ObjectToJson(object value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }
    }
}
