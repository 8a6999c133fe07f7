/*
 * Runs the licensing command through Host.Run against a local licence service that refuses
 * requests, and checks the answer each function gives. The static constructor starts that service
 * once for the class and points the command at it through an environment variable. Ask sends a
 * fixed licence, product, platform and user count along with each function name.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace GalvaLor.Tests
{
    /// <summary>CNGalvaLorLicensing against the stand-in licence service, which refuses every request.</summary>
    public class LicensingTests
    {
        static LicensingTests()
        {
            // Binding to port 0 lets the system choose a free port, which is then released so the
            // service can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            LicensingServer.LicenceService.Start("http://localhost:" + port + "/");
            Environment.SetEnvironmentVariable("GALVALOR_LICENSING_URL", "http://localhost:" + port);
        }

        private static Pegasus.Opera3SE.IMS.Messages.SimpleMessage Ask(string function)
        {
            return Host.Run("CNGalvaLorLicensing", "Function=" + function, "Licence=L123", "Product=P1", "Platform=SE", "Users=5", "OperaVersion=2.9", "ProductVersion=1.0");
        }

        [Fact]
        public void RefusedActivationAndProductInformationLeaveTheTextUnset()
        {
            // When refused, these functions still report success but carry no message text.
            foreach (string function in new[] { "ActivateProduct", "GetActivationDetails", "GetCallarexLatestNews", "GetCurrentVersion", "GetPromotedProducts" })
            {
                var result = Ask(function);
                Assert.True(result.Success);
                Assert.Null(result.MessageText);
            }
        }

        [Fact]
        public void LicenceQuestionsGiveTheRefusalAnswers()
        {
            var cached = Ask("CheckCachedActivation");
            Assert.True(cached.Success);
            Assert.Contains("CheckCachedActivation", cached.MessageText);
            Assert.Contains("L123", cached.MessageText);
            Assert.Equal("N", Ask("CheckLicensedUsers").MessageText);
            // A refused expiry date comes back as the text of the minimum date.
            Assert.Equal("01/01/0001", Ask("GetExpiryDate").MessageText);
            Assert.Null(Ask("GetFeatures").MessageText);
            Assert.Null(Ask("GetLastOperaVersionSupported").MessageText);
            Assert.Equal("N", Ask("IsProductSupported").MessageText);
        }

        [Fact]
        public void UnknownFunctionUsersAndUnreachableServiceFail()
        {
            var result = Ask("Activate");
            Assert.False(result.Success);
            Assert.Equal("Function 'Activate' not recognised.", result.MessageText);
            // Users must parse as a number, and the FormatException escapes the command rather
            // than becoming a failed message.
            Assert.Throws<FormatException>(() => Host.Run("CNGalvaLorLicensing", "Function=GetFeatures", "Users=many"));
            string address = Environment.GetEnvironmentVariable("GALVALOR_LICENSING_URL");
            // Nothing listens on port 1, so the service cannot be reached; the finally block
            // restores the address for the class's other tests.
            Environment.SetEnvironmentVariable("GALVALOR_LICENSING_URL", "http://localhost:1");
            try
            {
                Assert.Equal("N", Ask("CheckLicensedUsers").MessageText);
                Assert.DoesNotContain("L123", Ask("CheckCachedActivation").MessageText);
                Assert.NotEmpty(Ask("CheckCachedActivation").MessageText);
            }
            finally
            {
                Environment.SetEnvironmentVariable("GALVALOR_LICENSING_URL", address);
            }
        }
    }
}
