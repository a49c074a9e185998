// Part of the web services stand-in: the registration server that Uplink (PeldaZo.AutoTraq.Registration) talks to ("ttlsrq" requests,
// "ttlsrp" answers, one URL for all commands). It generates an RSA key pair at start and writes the public half
// as a PEM file for the program (server_pubkey.pem); a HELO opens a session only when its session keys decrypt
// with the private half. Later requests must carry the session's connection ID (X-DLI16) and the next nonce
// (X-NONCE). The nonce digests are not checked: X-NDIGEST-V2 uses a session key the client changes without
// telling the server.
// Station registration is a licence-style check that stays in force: this server holds no registrations
// (STARTREG finds none) and refuses every registration request (FINISHREG never returns a registration number).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace WebServices
{
    class RegistrationServer
    {
        /// <summary>
        /// The customer categories this server offers (id, name).
        /// </summary>
        private static readonly KeyValuePair<int, string>[] CustomerTypes = new KeyValuePair<int, string>[]
        {
            new KeyValuePair<int, string>(1, "Dealer"),
            new KeyValuePair<int, string>(2, "Distributor"),
            new KeyValuePair<int, string>(3, "Operator")
        };

        private readonly RSACryptoServiceProvider _key = new RSACryptoServiceProvider(2048);
        private readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();

        public RegistrationServer(string publicKeyPath)
        {
            using (StreamWriter writer = new StreamWriter(publicKeyPath, false, Encoding.ASCII))
            {
                new PemWriter(writer).WriteObject(DotNetUtilities.GetRsaPublicKey(_key.ExportParameters(false)));
            }
        }

        public void Handle(HttpListenerContext context)
        {
            string body = Encoding.ASCII.GetString(Program.ReadBody(context.Request));
            Console.WriteLine("  {0}", body);

            XmlDocument request = new XmlDocument();
            request.LoadXml(body);
            XmlElement command = request.DocumentElement.FirstChild as XmlElement;
            if (request.DocumentElement.Name != "ttlsrq" || command == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                return;
            }

            if (command.Name == "helo")
            {
                Helo(context, command);
                return;
            }

            Session session = CheckSession(context.Request);
            if (session == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                return;
            }

            string name = command.Name == "cmd" ? command.GetAttribute("name") : command.Name;
            switch (name)
            {
                case "hshk":
                    Reply(context, "<hshk/>");
                    break;

                case "rsme":
                    Reply(context, "<rsme/>");
                    break;

                case "startregistration":
                    // No station is ever registered here, so there is no registration to continue.
                    NewNonce(context, session);
                    Reply(context, "<no_reg_found/>");
                    break;

                case "getcusttypes":
                    StringBuilder types = new StringBuilder("<custtypes>");
                    foreach (KeyValuePair<int, string> type in CustomerTypes)
                        types.AppendFormat("<custtype id=\"{0}\">{1}</custtype>", type.Key, SecurityElement.Escape(type.Value));
                    types.Append("</custtypes>");
                    Reply(context, types.ToString());
                    break;

                case "registrationrequest":
                    // The licence check stays in force: every registration is refused and no number is issued.
                    NewNonce(context, session);
                    Reply(context, "<reg_result result=\"REFUSED\">This registration server does not register stations.</reg_result>");
                    break;

                case "authenticate_session":
                    // There are no administrator accounts, so the user is unknown and the digest never matches.
                    Reply(context, command.HasAttribute("method") ? "<authenticate_session result=\"UNKNOWN_USER\"/>" : "<authenticate_session result=\"AUTH_FAILED\"/>");
                    break;

                default:
                    Reply(context, "<int_err/>");
                    break;
            }
        }

        /// <summary>
        /// Opens a session when the client's session keys (AES key and IV, 32 bytes) decrypt with this server's
        /// private key, and answers with the connection ID and the first nonce.
        /// </summary>
        private void Helo(HttpListenerContext context, XmlElement helo)
        {
            byte[] keys = _key.Decrypt(Convert.FromBase64String(helo["sessionkeys"].InnerText), false);
            if (keys.Length != 32)
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                return;
            }

            byte[] id = new byte[16];
            _random.GetBytes(id);
            Session session = new Session();
            session.ConnectionId = BitConverter.ToString(id).Replace("-", "");
            _sessions[session.ConnectionId] = session;

            NewNonce(context, session);
            Reply(context, "<helo/>");
        }

        /// <summary>
        /// The session named by X-DLI16 when X-NONCE is the nonce that comes next in it; null otherwise.
        /// </summary>
        private Session CheckSession(HttpListenerRequest request)
        {
            Session session;
            ulong nonce;
            if (request.Headers["X-DLI16"] == null || !_sessions.TryGetValue(request.Headers["X-DLI16"].ToUpperInvariant(), out session))
                return null;
            if (!ulong.TryParse(request.Headers["X-NONCE"], out nonce) || nonce != session.Nonce + 1)
                return null;

            session.Nonce = nonce;
            return session;
        }

        /// <summary>
        /// Sends the session's connection ID and a new random nonce (16 bytes; the client reads bytes 8 to 15).
        /// </summary>
        private void NewNonce(HttpListenerContext context, Session session)
        {
            byte[] nonce = new byte[16];
            _random.GetBytes(nonce);
            session.Nonce = BitConverter.ToUInt64(nonce, 8);
            context.Response.AddHeader("X-DLI16", session.ConnectionId);
            context.Response.AddHeader("X-NONCE", Convert.ToBase64String(nonce));
        }

        private static void Reply(HttpListenerContext context, string content)
        {
            // The client wants the ttlsrp element first: no XML declaration.
            Program.Reply(context, "<ttlsrp v=\"1.0\">" + content + "</ttlsrp>");
        }

        private class Session
        {
            public string ConnectionId;
            public ulong Nonce;
        }
    }
}
