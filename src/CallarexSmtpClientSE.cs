/*
 * Runs as an exported server command that reads SMTP settings and a JSON list of emails from named
 * strings, then sends those emails over one SMTP connection. Execute sets validation before
 * handing off to the base tool. InitialiseDip fills the private fields that MainBody later reads,
 * so MainBody depends on it running first. Emails are sent in list order, and the first failure
 * stops the batch and reports the client's error text.
 */
using Newtonsoft.Json;
using Pegasus.Opera3SE.Commands;
using Pegasus.Opera3SE.IMS.Messages;
using Pegasus.Opera3SE.OperaDips.DipCore.Generic;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;

namespace GalvaLor
{
    [Export(typeof(IServerCommand))]
    [ServerCommandAttribute(
        Name = "CNCallarexSmtpClientSE",
        Description = "GalvaLorProductsLtd subclass of ExternalAccessTool",
        Author = "GalvaLorProductsLtd",
        AllowCallerRoles = "ClientDLL",
        AllowUserTypes = "Opera",
        AllowRunModes = "*",
        AllowDetailTypes = "NamedStringsMessage",
        AllowOverride = true,
        AllowWhenNotActivated = false
    )]
    [CLSCompliant(false)]
    public class CallarexSmtpClientSE : ExternalAccessTool, IServerCommand
    {
        private string _host;
        private string _userName;
        private string _password;
        private string _fromEmail;
        private string _fromDisplayName;
        private string _emailJson;
        private int _port;
        private int _secure;
        public string BespokeInformation { get; set; } = string.Empty;

        public new MessageBase Execute(CommonRequestHeader header, MessageBase details, ICoreObjects coreObjects)
        {
            SetValidation("ThisIsOK");
            return base.Execute(header, details, coreObjects);
        }

        public override void InitialiseDip()
        {
            base.InitialiseDip();
            _host = MessageDetails.GetItem("Host");
            _userName = MessageDetails.GetItem("UserName");
            _password = MessageDetails.GetItem("Password");
            // Convert.ToInt32 returns 0 for a null string and throws FormatException for
            // non-numeric text, so a missing Port or Secure item becomes 0 rather than an error.
            _port = Convert.ToInt32(MessageDetails.GetItem("Port"), CultureInfo.InvariantCulture);
            _secure = Convert.ToInt32(MessageDetails.GetItem("Secure"), CultureInfo.InvariantCulture);
            _fromEmail = MessageDetails.GetItem("FromEmail");
            _fromDisplayName = MessageDetails.GetItem("FromDisplayName");
            _emailJson = MessageDetails.GetItem("EmailJson");
        }

        /// <returns>success/fail flag</returns>
        public override SimpleMessage MainBody()
        {
            SimpleMessage result = new SimpleMessage();
            // The using block disposes the client when the loop ends, whether it finishes, breaks
            // on a failure or throws.
            using (CallarexSmtpClient emailClient = new CallarexSmtpClient())
            {
                emailClient.SetFromEmail(_fromEmail, _fromDisplayName);
                emailClient.ConnectToSmtpServer(_host, _port, _secure, _userName, _password);
                // Emails already sent stay sent if a later one fails. For example, with three
                // emails where the second fails, the first is delivered, the third is never
                // attempted and Success ends false.
                foreach (EmailDetails email in JsonConvert.DeserializeObject<List<EmailDetails>>(this._emailJson))
                {
                    if (SendMail(emailClient, email))
                    {
                        // Success is set again after each sent email, so it ends true only if no
                        // send failed.
                        result.Success = true;
                        continue;
                    }
                    result.MessageText = emailClient.GetErrorMessage;
                    result.Success = false;
                    break;
                }
            }
            return result;
        }

        private static bool SendMail(CallarexSmtpClient client, EmailDetails email)
        {
            bool sent;

            // An empty attachment list takes the plain send path, and any other count uses the SE
            // attachment method.
            if (email.Attachments.Count == 0)
            {
                sent = client.SendMailWithoutAttachments(email.Recipients, email.Subject, email.Body);
            }
            else
            {
                sent = client.SendMailWithAttachmentsSE(email.Recipients, email.Subject, email.Body, email.Attachments);
            }

            return sent;
        }


        public override void PreProcess()
        {
            base.PreProcess();
        }
    }
}
