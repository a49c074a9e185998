using System;
using System.IO;
using MELNERA.API;
using MELNERA.API.Mail;
using Xunit;

namespace PeldaZo.AutoTraq.Tests.Mail
{
    /// <summary>
    /// MailService against the mail API stand-in (stubs/WebServices), which each test starts on a
    /// free port; the service's fixed URL reaches it through a proxy setting pointing at this machine.
    /// </summary>
    public class MailServiceTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "mail-" + Guid.NewGuid().ToString("N"));
        private readonly WebServicesStandIn _standIn;

        public MailServiceTests()
        {
            _standIn = new WebServicesStandIn(_folder);
        }

        public void Dispose()
        {
            _standIn.Dispose();
            Directory.Delete(_folder, true);
        }

        private static Message Message()
        {
            var message = new Message { Project = "AutoTraq", Template = "station-report" };
            message.SetVariable("StationName", "Front desk");
            message.SetTag("stations");
            return message;
        }

        [Fact]
        public void MessageIsSentAndKeptByTheMailApi()
        {
            var service = new MailService();
            Assert.True(service.VerifyAddress("pat@example.org"));
            service.SendMessage("pat@example.org", Message());

            // One message gives one file. The checks on its text show only that each value appears
            // somewhere in it.
            string[] sent = Directory.GetFiles(Path.Combine(_folder, "mail"));
            Assert.Single(sent);
            string kept = File.ReadAllText(sent[0]);
            Assert.Contains("pat@example.org", kept);
            Assert.Contains("station-report", kept);
            Assert.Contains("Front desk", kept);
            Assert.Contains("stations", kept);
        }

        [Fact]
        public void InvalidAddressIsRefusedAndNothingIsSent()
        {
            var service = new MailService();
            Assert.False(service.VerifyAddress("not-an-address"));
            var refusal = Assert.Throws<APIResultException>(() => service.SendMessage("not-an-address", Message()));
            Assert.Contains("failed validation", refusal.Message);
            Assert.Empty(Directory.GetFiles(Path.Combine(_folder, "mail")));
        }
    }
}
