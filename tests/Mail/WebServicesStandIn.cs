using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace PeldaZo.AutoTraq.Tests.Mail
{
    /// <summary>
    /// Starts the web services stand-in (stubs/WebServices) on a free port with its data in the given
    /// folder and points the proxy setting at it, so the program's fixed URLs reach this machine, and
    /// trusts the certificate it made for the bug tracker (as a station would trust an installed one);
    /// Dispose puts both settings back and stops the stand-in.
    /// </summary>
    internal sealed class WebServicesStandIn : IDisposable
    {
        private readonly IWebProxy _previousProxy = WebRequest.DefaultWebProxy;
        private readonly RemoteCertificateValidationCallback _previousValidation = ServicePointManager.ServerCertificateValidationCallback;
        private readonly Process _process;

        internal WebServicesStandIn(string folder)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(WebServicesStandIn).Assembly.Location), "../../../.."));
            var start = new ProcessStartInfo("mono", string.Format("{0}/stubs/WebServices/bin/Debug/net48/WebServices.exe {1} {2}", root, port, folder));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            _process = Process.Start(start);
            Assert.StartsWith("Listening", _process.StandardOutput.ReadLine());
            ThreadPool.QueueUserWorkItem(_ => _process.StandardOutput.ReadToEnd());

            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
            string trusted = new X509Certificate2(Path.Combine(folder, "api.bugtracker.example.pem")).GetCertHashString();
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                errors == SslPolicyErrors.None || certificate.GetCertHashString() == trusted;
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = _previousProxy;
            ServicePointManager.ServerCertificateValidationCallback = _previousValidation;
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
