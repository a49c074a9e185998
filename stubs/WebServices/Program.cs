// Stand-in for the web services the program calls at fixed hosts that these machines lack: the registration
// server (Uplink), the bug tracker (BugReport) and the mail API (MailService). One HTTP server on this machine
// answers all three; the program reaches it through http_proxy, so requests arrive in proxy form
// ("GET http://api.mailer.example/1.0/init") and are served by host and path. The bug
// tracker answers only over https (CONNECT through the proxy, see TlsTunnel).
//
// Usage: mono WebServices.exe <port> <data folder> [<public key file>]
//   The data folder keeps the bug reports (bugs/<number>/), the sent mail (mail/<number>.txt) and the bug
//   tracker's certificate (api.bugtracker.example.pem); the registration server's public key is written to
//   <public key file> (default <data folder>/server_pubkey.pem).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WebServices
{
    static class Program
    {
        private const string BugTrackerHost = "api.bugtracker.example";
        private const string MailHost = "api.mailer.example";

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: WebServices.exe <port> <data folder> [<public key file>]");
                return 1;
            }

            int port = int.Parse(args[0]);
            string dataFolder = Path.GetFullPath(args[1]);
            string publicKeyPath = Path.GetFullPath(args.Length > 2 ? args[2] : Path.Combine(dataFolder, "server_pubkey.pem"));
            Directory.CreateDirectory(dataFolder);

            RegistrationServer registration = new RegistrationServer(publicKeyPath);
            BugTracker bugTracker = new BugTracker(Path.Combine(dataFolder, "bugs"));
            MailApi mail = new MailApi(Path.Combine(dataFolder, "mail"));

            // Mono's HttpListener hands a proxy-form request for another host only to a wildcard prefix, so
            // it listens on every address and serves only this machine (see below); the tunnel on the
            // given port passes plain requests on to its first port and those from TLS to its second.
            int plainPort = FreePort(), securePort = FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://*:{0}/", plainPort));
            listener.Prefixes.Add(string.Format("http://*:{0}/", securePort));
            listener.Start();
            new TlsTunnel(port, plainPort, securePort, BugTrackerHost, Path.Combine(dataFolder, BugTrackerHost + ".pem")).Start();
            Console.WriteLine("Listening on port {0} for {1}, {2} and the registration server (any other host); data in {3}; public key in {4}",
                port, BugTrackerHost, MailHost, dataFolder, publicKeyPath);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    string host = context.Request.Url.Host.ToLowerInvariant();
                    Console.WriteLine("{0:u} {1} {2}", DateTime.UtcNow, context.Request.HttpMethod, context.Request.RawUrl);

                    if (!IPAddress.IsLoopback(context.Request.RemoteEndPoint.Address) ||
                        (host == BugTrackerHost && context.Request.LocalEndPoint.Port != securePort))
                        context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                    else if (host == BugTrackerHost)
                        bugTracker.Handle(context);
                    else if (host == MailHost)
                        mail.Handle(context);
                    else
                        registration.Handle(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("  failed: {0}", ex);
                    context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Sends text as the answer.
        /// </summary>
        internal static void Reply(HttpListenerContext context, string text)
        {
            Console.WriteLine("  -> {0}", text);
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        internal static byte[] ReadBody(HttpListenerRequest request)
        {
            using (MemoryStream body = new MemoryStream())
            {
                request.InputStream.CopyTo(body);
                return body.ToArray();
            }
        }

        /// <summary>
        /// The next free number in a folder whose entries are named by number (with any extension), from 1.
        /// </summary>
        internal static int NextNumber(string folder)
        {
            int last = 0;
            foreach (string entry in Directory.GetFileSystemEntries(folder))
            {
                int number;
                if (int.TryParse(Path.GetFileNameWithoutExtension(entry), out number) && number > last)
                    last = number;
            }
            return last + 1;
        }
    }
}
