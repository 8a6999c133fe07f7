/*
 * Runs the SMTP command through Host.Run against an in-process netDumbster server and checks what
 * that server received. Send passes the server settings as named strings and the emails as one
 * JSON array. One test sends two messages, one with a file attached; the other checks that a bad
 * first address fails the command and that no later message goes out.
 */
using System.IO;
using System.Linq;
using netDumbster.smtp;
using Newtonsoft.Json;
using Xunit;

namespace GalvaLor.Tests
{
    /// <summary>CNCallarexSmtpClientSE against a real SMTP server on localhost.</summary>
    public class EmailTests
    {
        private static Pegasus.Opera3SE.IMS.Messages.SimpleMessage Send(SimpleSmtpServer server, object emails)
        {
            return Host.Run("CNCallarexSmtpClientSE", "Host=localhost", "Port=" + server.Configuration.Port, "Secure=0", "UserName=", "Password=",
                "FromEmail=sales@example.com", "FromDisplayName=Sales", "EmailJson=" + JsonConvert.SerializeObject(emails));
        }

        [Fact]
        public void SendsEachEmailWithItsAttachments()
        {
            // The attachment is written to disk first because the command is given only its path.
            string attachment = Path.Combine(Path.GetTempPath(), "invoice-test.txt");
            File.WriteAllText(attachment, "INV001");
            using (var server = SimpleSmtpServer.Start())
            {
                var result = Send(server, new[]
                {
                    new EmailDetails { Recipients = { "a@example.com" }, Subject = "Plain", Body = "Hello" },
                    new EmailDetails { Recipients = { "b@example.com" }, Subject = "With file", Body = "See file", Attachments = { attachment } },
                });
                Assert.True(result.Success);
                var received = server.ReceivedEmail.OrderBy(m => m.Subject).ToArray();
                Assert.Equal(new[] { "Plain", "With file" }, received.Select(m => m.Subject));
                Assert.Equal("a@example.com", received[0].ToAddresses.Single().Address);
                Assert.Equal("b@example.com", received[1].ToAddresses.Single().Address);
                // The file name appears only in the message that listed it.
                Assert.Contains("invoice-test.txt", received[1].Data);
                Assert.DoesNotContain("invoice-test.txt", received[0].Data);
            }
        }

        [Fact]
        public void FirstFailureStopsTheLoopWithTheClientError()
        {
            using (var server = SimpleSmtpServer.Start())
            {
                var result = Send(server, new[]
                {
                    new EmailDetails { Recipients = { "not an address" }, Subject = "Bad" },
                    new EmailDetails { Recipients = { "c@example.com" }, Subject = "Never sent" },
                });
                Assert.False(result.Success);
                Assert.False(string.IsNullOrWhiteSpace(result.MessageText));
                // The valid second email is not sent either, so sending stops at the first
                // failure.
                Assert.Empty(server.ReceivedEmail);
            }
        }
    }
}
