// Part of the web services stand-in: the proxy port the program reaches through http_proxy. A request in
// proxy form is passed on as it is to the plain port of the HTTP server; a CONNECT (an https URL, such as
// the bug tracker's) is answered by this side itself: it ends the TLS session with a certificate that it
// makes for that host at start (its public half is written as a PEM file for whoever has to trust it),
// and passes the plain requests inside on to the server's secure port.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace WebServices
{
    class TlsTunnel
    {
        private readonly TcpListener _listener;
        private readonly int _plainPort;
        private readonly int _securePort;
        private readonly X509Certificate2 _certificate;

        public TlsTunnel(int port, int plainPort, int securePort, string host, string certificatePath)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _plainPort = plainPort;
            _securePort = securePort;
            _certificate = CreateCertificate(host, certificatePath);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client));
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    byte[] head = ReadHead(stream);
                    int port = _plainPort;
                    if (Encoding.ASCII.GetString(head).StartsWith("CONNECT ", StringComparison.Ordinal))
                    {
                        byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                        stream.Write(established, 0, established.Length);
                        SslStream tls = new SslStream(stream);
                        tls.AuthenticateAsServer(_certificate);
                        stream = tls;
                        head = new byte[0];
                        port = _securePort;
                    }

                    using (TcpClient server = new TcpClient("127.0.0.1", port))
                    {
                        Stream serverStream = server.GetStream();
                        serverStream.Write(head, 0, head.Length);
                        Task.WaitAny(stream.CopyToAsync(serverStream), serverStream.CopyToAsync(stream));
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("  tunnel failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Reads up to the end of the request's header (the blank line).
        /// </summary>
        private static byte[] ReadHead(Stream stream)
        {
            MemoryStream head = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                head.WriteByte((byte)b);
                byte[] bytes = head.GetBuffer();
                long n = head.Length;
                if (n >= 4 && bytes[n - 4] == '\r' && bytes[n - 3] == '\n' && bytes[n - 2] == '\r' && bytes[n - 1] == '\n')
                    break;
            }
            return head.ToArray();
        }

        /// <summary>
        /// A self-signed certificate for the host, with its private key.
        /// </summary>
        private static X509Certificate2 CreateCertificate(string host, string certificatePath)
        {
            RsaKeyPairGenerator keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair pair = keys.GenerateKeyPair();

            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            X509Name name = new X509Name("CN=" + host);
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(pair.Public);
            generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.DnsName, host)));
            Org.BouncyCastle.X509.X509Certificate certificate = generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", pair.Private));

            using (StreamWriter writer = new StreamWriter(certificatePath, false, Encoding.ASCII))
            {
                new PemWriter(writer).WriteObject(certificate);
            }

            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry(host, new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(certificate) });
            using (MemoryStream pfx = new MemoryStream())
            {
                store.Save(pfx, new char[0], new SecureRandom());
                return new X509Certificate2(pfx.ToArray(), "", X509KeyStorageFlags.Exportable);
            }
        }
    }
}
