/*
 * Sends one plain-text mail per call over a new SmtpClient that is disposed afterwards;
 * credentials are attached only for a non-empty password, so an empty one sends without logging
 * in.
 */
using System.Net;
using System.Net.Mail;

namespace CollectDiagnostic.Common
{
    public class Email
    {
        public void SendEmail(string server, int port, string userName, string password, string from, string to, string subject, string body)
        {
            using SmtpClient client = new SmtpClient(server, port);
            if (!string.IsNullOrEmpty(password))
            {
                client.Credentials = new NetworkCredential(userName, password);
            }
            client.Send(new MailMessage(from, to, subject, body));
        }
    }
}
