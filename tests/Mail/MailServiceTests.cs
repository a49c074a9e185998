using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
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
        private readonly Process _standIn;
        private readonly IWebProxy _previousProxy = WebRequest.DefaultWebProxy;

        public MailServiceTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(MailServiceTests).Assembly.Location), "../../../.."));
            var start = new ProcessStartInfo("mono", string.Format("{0}/stubs/WebServices/bin/Debug/net48/WebServices.exe {1} {2}", root, port, _folder));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            _standIn = Process.Start(start);
            Assert.StartsWith("Listening", _standIn.StandardOutput.ReadLine());
            ThreadPool.QueueUserWorkItem(_ => _standIn.StandardOutput.ReadToEnd());

            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = _previousProxy;
            _standIn.Kill();
            _standIn.WaitForExit();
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
