/*
 * Wraps a single MailKit SmtpClient that is used in a fixed order. The caller sets the sender,
 * connects, sends any number of plain-text messages through that same connection, and then
 * disposes the object to close it. Connect, authenticate and send errors are caught, so only their
 * exception text reaches the caller. Every message reuses the one _from address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace GalvaLor
{
    /// <summary>
    /// Sends email over one SMTP connection. Failures are not thrown: a send returns false and
    /// leaves the reason in GetErrorMessage.
    /// </summary>
    public class CallarexSmtpClient : IDisposable
    {
        private readonly SmtpClient _client = new SmtpClient();
        private MailboxAddress _from;

        /// <summary>
        /// Holds the text of the most recent failure. A later success does not reset it, so read it
        /// only after a call returns false.
        /// </summary>
        public string GetErrorMessage { get; private set; } = string.Empty;

        public void SetFromEmail(string address, string displayName)
        {
            _from = new MailboxAddress(displayName, address);
        }

        /// <summary>
        /// Connects once; secure is a SecureSocketOptions value. A failed connection is reported by
        /// the first send.
        /// </summary>
        public void ConnectToSmtpServer(string host, int port, int secure, string userName, string password)
        {
            try
            {
                _client.Connect(host, port, (SecureSocketOptions)secure);
                // A blank or whitespace user name skips authentication, and the password is then
                // ignored.
                if (!string.IsNullOrWhiteSpace(userName))
                {
                    _client.Authenticate(userName, password);
                }
            }
            catch (Exception ex)
            {
                // If Connect succeeded but Authenticate threw, IsConnected stays true, so later
                // sends still go ahead with this error left in place.
                GetErrorMessage = ex.Message;
            }
        }

        public bool SendMailWithoutAttachments(List<string> recipients, string subject, string body)
        {
            return SendMail(recipients, subject, body, Enumerable.Empty<string>());
        }

        public bool SendMailWithAttachmentsSE(List<string> recipients, string subject, string body, List<string> attachments)
        {
            return SendMail(recipients, subject, body, attachments);
        }

        private bool SendMail(IEnumerable<string> recipients, string subject, string body, IEnumerable<string> attachments)
        {
            // A connection that failed or was never made gives false without touching
            // GetErrorMessage, so that property still shows the connect error.
            if (!_client.IsConnected)
            {
                return false;
            }
            try
            {
                MimeMessage message = new MimeMessage();
                // Without an earlier SetFromEmail, _from is null. The add then fails inside the
                // try, so the send returns false and keeps that error.
                message.From.Add(_from);
                // MailboxAddress.Parse throws on a malformed address, so one bad recipient fails
                // the whole message.
                message.To.AddRange(recipients.Select(MailboxAddress.Parse));
                message.Subject = subject;
                BodyBuilder builder = new BodyBuilder { TextBody = body };
                foreach (string attachment in attachments)
                {
                    // Each entry is a file path read from this machine. A missing file throws and
                    // is reported like any other send failure.
                    builder.Attachments.Add(attachment);
                }
                message.Body = builder.ToMessageBody();
                _client.Send(message);
                return true;
            }
            catch (Exception ex)
            {
                GetErrorMessage = ex.Message;
                return false;
            }
        }

        public void Dispose()
        {
            if (_client.IsConnected)
            {
                // Disconnect(true) closes the session politely before the client itself is
                // disposed.
                _client.Disconnect(true);
            }
            _client.Dispose();
        }
    }
}
