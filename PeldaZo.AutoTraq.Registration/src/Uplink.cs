/*
 * Runs a client for an XML-over-HTTP protocol. Each public Do method queues a thread-pool worker
 * that POSTs a ttlsrq document to one server URI and reports the outcome through RequestComplete,
 * or through AuthSessionRequestComplete for session login. HELO creates the random AES key and IV,
 * sends them RSA-encrypted, and takes the connection id and starting nonce from the response
 * headers. Later requests raise the nonce by one and send it with two digests of it, the second of
 * which needs that AES key. Start and finish registration share the registration info last
 * returned by the server, so finishing sends only changed fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;
using System.Security;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Threading;

namespace PeldaZo.AutoTraq.Registration
{
    /// <summary>
    /// Holds one connection's state in fields that every worker reads and writes: connection id,
    /// AES session key and IV, nonce counter and proxy settings. Each request is its own HTTP/1.0
    /// POST with keep-alive off, so no socket is reused between calls.
    /// </summary>
    class Uplink
    {
        /// <summary>
        /// Stays null until a response carries the X-DLI16 header; while it is null, requests send
        /// no X-DLI16 header and IsInitialized is false.
        /// </summary>
        private byte[] _connectionId = null;
        private Uri _serverUri;
        /// <summary>
        /// Set together with aesIV, 16 random bytes each, by GenerateAESKeyAndRSAEncrypt;
        /// RijndaelDecrypt and GenerateNonceDigestV2 use the pair and throw while it is still null.
        /// </summary>
        private byte[] aesKey;
        private byte[] aesIV;
        /// <summary>
        /// Sent only as the authmethod attribute of the customer-types command.
        /// </summary>
        private string _authType = "remoteip";
        /// <summary>
        /// Set by DoAuthenticateSession before its worker is queued, because the worker receives
        /// only the password as its state object.
        /// </summary>
        private string _sessionAuthUsername;
        private bool _useProxy;
        private string _proxyHost;
        private int _proxyPort;
        /// <summary>
        /// Replaced from the X-NONCE response header by HELO, start registration and finish
        /// registration, and raised by one before each other request; it is sent in decimal and
        /// hashed into both digest headers.
        /// </summary>
        private ulong _nonce = 0;
        /// <summary>
        /// Registration info from the last start-registration reply, or null after a failed one;
        /// finish registration compares against it to decide which fields to send.
        /// </summary>
        private ServerRegistrationInfo _originalRegistrationInfo;

        /// <summary>
        /// Raised on the worker's thread with a command name such as HELO or FINISHREG, a success
        /// flag, the caught exception and a command-specific result object.
        /// </summary>
        public event EventHandler<RequestCompleteEventArgs> RequestComplete;
        public event EventHandler<AuthSessionRequestEventArgs> AuthSessionRequestComplete;

        /// <summary>
        /// Only stores settings; no request is made until a Do method is called, and the proxy host
        /// and port are applied only when useProxy is true.
        /// </summary>
        public Uplink(Uri uri, bool useProxy, string proxyHost, int proxyPort)
        {
            _serverUri = uri;
            _useProxy = useProxy;
            _proxyHost = proxyHost;
            _proxyPort = proxyPort;
        }

        public bool IsInitialized
        {
            // True once any response has supplied a connection id through the X-DLI16 header.
            get { return _connectionId != null; }
        }

        public string AuthType
        {
            get { return _authType; }
            set { _authType = value; }
        }

        /// <summary>
        /// Returns the stored array itself, so a caller writing into it changes what later requests
        /// send.
        /// </summary>
        public byte[] ConnectionID
        {
            get { return _connectionId; }
        }

        /// <summary>
        /// Renders each byte as two uppercase hex digits, so {0x0A, 0xFF} gives "0AFF"; null gives
        /// null and an empty array gives an empty string.
        /// </summary>
        public static string BytesToHex(byte[] bytes)
        {
            if (bytes == null)
                return null;

            string hex = string.Empty;
            for (int i = 0; i < bytes.Length; i++)
                hex += bytes[i].ToString("X2");
            return hex;
        }

        /// <summary>
        /// SecurityElement.Escape turns angle brackets, ampersands, quotes and apostrophes into
        /// entities, so user text can be spliced into the hand-built request XML.
        /// </summary>
        private static string EscapeXml(string value)
        {
            return SecurityElement.Escape(value);
        }

        /// <summary>
        /// Reads the string two characters at a time as base-16 bytes, so "0A1F" gives {0x0A,
        /// 0x1F}. Integer division of the length drops an odd trailing character, and a non-hex
        /// pair throws FormatException.
        /// </summary>
        public static byte[] HexToBytes(string hex)
        {
            if (hex == null)
                return null;

            if (hex == "")
                return new byte[0];

            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Returns at once; the HELO runs on a thread-pool thread and its result arrives through
        /// RequestComplete.
        /// </summary>
        public void DoHELO(string cradleLabel)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(PerformHeloRequest), cradleLabel);
        }

        public void DoHandshake()
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(PerformHandhsakeRequest), null);
        }

        /// <summary>
        /// The keep-alive worker raises no event, so the caller gets neither a result nor an error
        /// from it.
        /// </summary>
        public void DoKeepAlive()
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(PerformKeepAliveRequest), null);
        }

        public void DoGetCustomerTypes()
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(PerformGetCustomerTypesRequest), null);
        }

        /// <summary>
        /// cmdParams is read later on the worker thread; a null CradleLabel or StationName there
        /// makes the request report failure.
        /// </summary>
        public void DoStartRegistration(StartRegistrationCommandParameters cmdParams)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(PerformStartRegistrationRequest), cmdParams);
        }

        /// <summary>
        /// The info object is read on the worker thread after this returns, so its fields should
        /// stay unchanged until FINISHREG is reported.
        /// </summary>
        public void DoFinishRegistration(ServerRegistrationInfo cmdParams)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(PerformFinishRegistrationRequest), cmdParams);
        }

        /// <summary>
        /// Stores the username in a field before queueing; the password travels only as the work
        /// item's state and is not kept on the object.
        /// </summary>
        public void DoAuthenticateSession(string username, string password)
        {
            _sessionAuthUsername = username;
            ThreadPool.QueueUserWorkItem(new WaitCallback(PerformSessionAuthenticateRequest), password);
        }


        /// <summary>
        /// Fills aesKey and aesIV with 16 random bytes each and joins them, key then IV, into 32
        /// bytes. It encrypts those bytes with the RSA public key read from server_pubkey.pem using
        /// PKCS#1 v1.5 padding (the false argument) and returns the result Base64-encoded. Each
        /// call replaces the session pair, so decryption and V2 digests made afterwards use the new
        /// key and IV.
        /// </summary>
        private string GenerateAESKeyAndRSAEncrypt()
        {
            string rsaEncKey;

            RSACryptoServiceProvider rsaPublicKey = OpenSSL.RSAHelper.ReadFromFile("server_pubkey.pem", null);

            RandomNumberGenerator random = RandomNumberGenerator.Create();
            aesKey = new byte[16];
            random.GetBytes(aesKey);
            aesIV = new byte[16];
            random.GetBytes(aesIV);


            // The key goes in bytes 0 to 15 and the IV in bytes 16 to 31 of the block that is
            // encrypted.
            byte[] keysToEncrypt = new byte[aesKey.Length + aesIV.Length];
            Array.Copy(aesKey, 0, keysToEncrypt, 0, 16);
            Array.Copy(aesIV, 0, keysToEncrypt, 16, 16);

            byte[] encKeys = rsaPublicKey.Encrypt(keysToEncrypt, false);

            rsaEncKey = Convert.ToBase64String(encKeys);

            return rsaEncKey;
        }

        /// <summary>
        /// Sends the HELO that opens a session: the client label, the executing assembly's version,
        /// the algorithm name and the RSA-wrapped session keys. Any exception, from the network,
        /// header decoding or XML parsing, is reported as a failed HELO with that exception
        /// attached.
        /// </summary>
        private void PerformHeloRequest(Object o)
        {
            string cradleLabel = (string)o;

            bool requestSuccess = true;
            Exception exception = null;
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_serverUri);
                webRequest.AllowAutoRedirect = false;
                webRequest.UserAgent = "PeldaZo AutoTraq.NET Uplink/2.0";
                // Requests use HTTP/1.0 with redirects off, so a 3xx reply is returned as is
                // rather than followed.
                webRequest.ProtocolVersion = HttpVersion.Version10;
                webRequest.Method = "POST";
                webRequest.KeepAlive = false;

                if (_useProxy)
                    webRequest.Proxy = new WebProxy(_proxyHost, _proxyPort);

                // GetRequestStream starts sending, so the proxy and any headers must be set before
                // this line; setting headers afterwards throws InvalidOperationException.
                Stream postStream = webRequest.GetRequestStream();
                // Generated once the stream is open; this key and IV in the fields are the pair
                // the server's encrypted HELO reply is decrypted with.
                string encodedkey = GenerateAESKeyAndRSAEncrypt();

                Version exeVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

                // The version parts go out in the order Major, Minor, Revision, Build; only the
                // label needs escaping because the other values are numbers or fixed text.
                string requestXml = string.Format("<ttlsrq v=\"1.0\"><helo><client>{0}</client><version><major>{1}</major><minor>{2}</minor><revision>{3}</revision><build>{4}</build></version><app>{5}</app><sessionalg>AES</sessionalg><sessionkeys>{6}</sessionkeys></helo></ttlsrq>",
                    EscapeXml(cradleLabel), exeVersion.Major, exeVersion.Minor, exeVersion.Revision, exeVersion.Build, "AutoTraq", encodedkey);

                // ASCII encoding replaces any non-ASCII character in the label with '?'.
                byte[] byteArray = Encoding.ASCII.GetBytes(requestXml);
                postStream.Write(byteArray, 0, byteArray.Length);
                postStream.Close();

                // A 4xx or 5xx status makes GetResponse throw WebException, which the catch
                // reports as failure.
                HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();

                // The connection id arrives as hex and is stored as bytes; later requests send it
                // back as hex through BytesToHex.
                if (response.Headers["X-DLI16"] != null)
                    _connectionId = HexToBytes(response.Headers["X-DLI16"]);

                if (response.Headers["X-NONCE"] != null)
                {
                    // The header must decode from Base64 to at least 16 bytes. Bytes 8 to 15
                    // become the nonce in the machine's byte order; a shorter value throws, and
                    // the HELO is reported as failed.
                    byte[] nonceBytes = Convert.FromBase64String(response.Headers["X-NONCE"]);
                    _nonce = BitConverter.ToUInt64(nonceBytes, 8);
                }

                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    string responseXml = sr.ReadToEnd();
                    XmlDocument responseXmlDoc = new XmlDocument();
                    responseXmlDoc.LoadXml(responseXml);
                    // A malformed body throws in LoadXml and is reported as a failure.
                    TryParseHeloResponse(responseXmlDoc);
                }

                response.Close();
            }
            catch (Exception ex)
            {
                requestSuccess = false;
                exception = ex;
            }

            if (RequestComplete != null)
                RequestComplete(this, new RequestCompleteEventArgs("HELO", requestSuccess, exception, null));
        }

        /// <summary>
        /// Checks the root element and, when a heloenc element is present, reads its alg and
        /// originalLength attributes and decrypts the Base64 text with the session key. A missing
        /// attribute throws NullReferenceException, which reaches the caller's catch; a non-numeric
        /// originalLength returns false.
        /// </summary>
        private bool TryParseHeloResponse(XmlDocument xdoc)
        {
            if (!IsTTLSRPValid(xdoc))
                return false;

            XmlNode responseNode = xdoc.SelectSingleNode("ttlsrp/helo");

            responseNode = xdoc.SelectSingleNode("ttlsrp/heloenc");

            if (responseNode != null)
            {
                string sessionAlgo = responseNode.Attributes["alg"].Value;
                int originalLength = 0;
                if (!int.TryParse(responseNode.Attributes["originalLength"].Value, out originalLength))
                    return false;

                // InnerText of the whole document is used, so the heloenc content must be the only
                // text in the reply for the Base64 decode to succeed.
                string b64EncryptedString = xdoc.InnerText;
                byte[] encryptedBytes = Convert.FromBase64String(b64EncryptedString);

                // Zero padding means the plaintext comes back rounded up to whole 16-byte blocks;
                // for example, 20 bytes of text come back as 32, and originalLength cuts them back
                // to 20.
                byte[] decryptedBytes = RijndaelDecrypt(encryptedBytes);

                //strip off trailing null bytes
                string heloString = Encoding.ASCII.GetString(decryptedBytes, 0, originalLength);
            }

            return true;
        }

        /// <summary>
        /// Decrypts with AES-128 in CBC mode, using the aesKey and aesIV from the last
        /// GenerateAESKeyAndRSAEncrypt call. With zero padding the output is as long as the input,
        /// so reading encryptedBytes.Length bytes returns all of it, trailing zero bytes included.
        /// The input must be a whole number of 16-byte blocks, or the decryptor throws.
        /// </summary>
        public byte[] RijndaelDecrypt(byte[] encryptedBytes)
        {
            //decrypt wit key and iv
            RijndaelManaged rijAlg = (RijndaelManaged)RijndaelManaged.Create();
            rijAlg.BlockSize = 128;
            rijAlg.KeySize = 128;
            rijAlg.Mode = CipherMode.CBC;
            // Zero padding is not stripped on decryption, which is why callers cut the result to a
            // length they already know.
            rijAlg.Padding = PaddingMode.Zeros;

            ICryptoTransform decryptor = rijAlg.CreateDecryptor(aesKey, aesIV);
            MemoryStream msDecrypt = new MemoryStream(encryptedBytes);

            byte[] fromEncrypt = null;

            using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
            {
                using (BinaryReader srDecrypt = new BinaryReader(csDecrypt))
                {
                    fromEncrypt = srDecrypt.ReadBytes(encryptedBytes.Length);
                }
            }

            msDecrypt.Close();

            return fromEncrypt;
        }


        /// <summary>
        /// Sends an empty hshk command with the connection id and nonce headers; success means only
        /// that the reply has a valid root. No timeout is set here, so the HttpWebRequest default
        /// applies, and the response headers are not read.
        /// </summary>
        private void PerformHandhsakeRequest(Object o)
        {
            bool requestSuccess = true;
            Exception exception = null;
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_serverUri);

                if (_useProxy)
                    webRequest.Proxy = new WebProxy(_proxyHost, _proxyPort);

                webRequest.AllowAutoRedirect = false;
                webRequest.UserAgent = "PeldaZo AutoTraq.NET Uplink/2.0";
                webRequest.ProtocolVersion = HttpVersion.Version10;
                webRequest.Method = "POST";

                string connectionIdString = BytesToHex(_connectionId);
                if (connectionIdString != null)
                {
                    Console.WriteLine("Making HSHK request for DownlinkID: {0}", connectionIdString);
                    webRequest.Headers.Add("X-DLI16", connectionIdString);
                }

                // Raised before the digests are computed, so both digest headers cover the same
                // value the X-NONCE header carries; a stored nonce of 41 goes out as "42".
                _nonce++;
                webRequest.Headers.Add("X-NONCE", _nonce.ToString());
                webRequest.Headers.Add("X-NDIGEST", GenerateNonceDigest());
                webRequest.Headers.Add("X-NDIGEST-V2", GenerateNonceDigestV2());

                webRequest.KeepAlive = false;

                Stream postStream = webRequest.GetRequestStream();
                // This body carries no v attribute, unlike the HELO and registration requests.
                string requestXml = "<ttlsrq><hshk></hshk></ttlsrq>";
                byte[] byteArray = Encoding.ASCII.GetBytes(requestXml);
                postStream.Write(byteArray, 0, byteArray.Length);
                postStream.Close();

                HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    string responseXml = sr.ReadToEnd();
                    XmlDocument responseXmlDoc = new XmlDocument();
                    responseXmlDoc.LoadXml(responseXml);
                    // A valid root is the only success test; the reply's content is not examined.
                    requestSuccess = IsTTLSRPValid(responseXmlDoc);
                }
                response.Close();
            }
            catch (Exception ex)
            {
                requestSuccess = false;
                exception = ex;
            }

            if (RequestComplete != null)
                RequestComplete(this, new RequestCompleteEventArgs("HSHK", requestSuccess, exception, null));
        }

        /// <summary>
        /// Asks the server for any registration it holds for the cradle label, optionally naming
        /// the previous label. The reply is parsed into ServerRegistrationInfo, stored as the
        /// baseline for finish registration and passed as the event result. Any exception clears
        /// that baseline.
        /// </summary>
        private void PerformStartRegistrationRequest(Object o)
        {
            StartRegistrationCommandParameters cmdParams = (StartRegistrationCommandParameters)o;

            bool requestSuccess = true;
            ServerRegistrationInfo info = null;
            Exception exception = null;
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_serverUri);
                webRequest.AllowAutoRedirect = false;
                webRequest.UserAgent = "PeldaZo AutoTraq.NET Uplink/2.0";
                webRequest.ProtocolVersion = HttpVersion.Version10;
                webRequest.Method = "POST";
                webRequest.KeepAlive = false;
                // 15 seconds, converted to the milliseconds that HttpWebRequest.Timeout expects.
                webRequest.Timeout = (int)TimeSpan.FromSeconds(15).TotalMilliseconds;

                if (_useProxy)
                    webRequest.Proxy = new WebProxy(_proxyHost, _proxyPort);

                string connectionIdString = BytesToHex(_connectionId);
                if (connectionIdString != null)
                {
                    Console.WriteLine("Making STARTREG request for DownlinkID: {0}", connectionIdString);
                    webRequest.Headers.Add("X-DLI16", connectionIdString);
                }

                _nonce++;
                webRequest.Headers.Add("X-NONCE", _nonce.ToString());
                webRequest.Headers.Add("X-NDIGEST", GenerateNonceDigest());
                webRequest.Headers.Add("X-NDIGEST-V2", GenerateNonceDigestV2());

                webRequest.KeepAlive = false;

                Stream postStream = webRequest.GetRequestStream();
                // Replaces the session key and IV in the fields. The digest headers above were
                // computed earlier, with the previous pair.
                string encodedkey = GenerateAESKeyAndRSAEncrypt();

                Version exeVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

                // Cradle labels are trimmed and uppercased and the station name is trimmed. The
                // previouscradlelabel element is left out entirely when that value is null, empty
                // or whitespace.
                string requestXml = string.Format("<ttlsrq v=\"1.0\"><cmd name=\"startregistration\"><cradlelabel>{0}</cradlelabel><stationname>{1}</stationname>{2}</cmd></ttlsrq>",
                    EscapeXml(cmdParams.CradleLabel.Trim().ToUpper()), EscapeXml(cmdParams.StationName.Trim()), !string.IsNullOrWhiteSpace(cmdParams.PreviousCradleLabel) ? "<previouscradlelabel>" + EscapeXml(cmdParams.PreviousCradleLabel.Trim().ToUpper()) + "</previouscradlelabel>" : string.Empty);

                byte[] byteArray = Encoding.ASCII.GetBytes(requestXml);
                postStream.Write(byteArray, 0, byteArray.Length);
                postStream.Close();

                HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
                // As with HELO, this reply can replace the connection id and reset the nonce, so
                // later requests continue from the server's value.
                if (response.Headers["X-DLI16"] != null)
                    _connectionId = HexToBytes(response.Headers["X-DLI16"]);

                if (response.Headers["X-NONCE"] != null)
                {
                    byte[] nonceBytes = Convert.FromBase64String(response.Headers["X-NONCE"]);
                    _nonce = BitConverter.ToUInt64(nonceBytes, 8);
                }

                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    string responseXml = sr.ReadToEnd();
                    XmlDocument responseXmlDoc = new XmlDocument();
                    responseXmlDoc.LoadXml(responseXml);
                    info = TryParseStartRegistrationCommandResponse(responseXmlDoc);
                    _originalRegistrationInfo = info; // save the original registration info to be able to determine which fields were changed between original and final registration info
                }
                response.Close();
            }
            catch (Exception ex)
            {
                requestSuccess = false;
                // With no baseline, the next finish registration sends every field.
                _originalRegistrationInfo = null;
                exception = ex;
            }

            if (RequestComplete != null)
                RequestComplete(this, new RequestCompleteEventArgs("STARTREG", requestSuccess, exception, info));
        }

        /// <summary>
        /// Maps the reply to one result: null for an invalid root, NotFound for no_reg_found, a
        /// filled ServerRegistrationInfo for reg_exists, and InternalError for anything else.
        /// </summary>
        private ServerRegistrationInfo TryParseStartRegistrationCommandResponse(XmlDocument xdoc)
        {
            if (!IsTTLSRPValid(xdoc))
                return null;
            
            XmlNode responseNode = xdoc.SelectSingleNode("ttlsrp/no_reg_found");
            if (responseNode != null)
                return ServerRegistrationInfo.NotFound;
            
            // Query for Registration Exists since we already have it from Cradle
            responseNode = xdoc.SelectSingleNode("ttlsrp/reg_exists");
            if (responseNode != null)
            {
                ServerRegistrationInfo foundInfo = new ServerRegistrationInfo();
                foundInfo.CustomerType = CustomerType.Unknown;
                // Each field is copied only if its element exists under reg_exists; absent
                // elements leave the property at its default, and text is taken without trimming.
                XmlNode valueNode = responseNode.SelectSingleNode("title");
                if (valueNode != null)
                    foundInfo.Title = valueNode.InnerText;
                valueNode = responseNode.SelectSingleNode("firstname");
                if (valueNode != null)
                    foundInfo.FirstName = valueNode.InnerText;
                valueNode = responseNode.SelectSingleNode("lastname");
                if (valueNode != null)
                    foundInfo.LastName = valueNode.InnerText;
                valueNode = responseNode.SelectSingleNode("address");
                if (valueNode != null)
                    foundInfo.Address = valueNode.InnerText;
                valueNode = responseNode.SelectSingleNode("city");
                if (valueNode != null)
                    foundInfo.City = valueNode.InnerText;
                valueNode = responseNode.SelectSingleNode("state");
                if (valueNode != null)
                    foundInfo.State = valueNode.InnerText;
                valueNode = responseNode.SelectSingleNode("zip");
                if (valueNode != null)
                    foundInfo.Zip = valueNode.InnerText;
                valueNode = responseNode.SelectSingleNode("country");
                if (valueNode != null)
                    foundInfo.Country = valueNode.InnerText;
                valueNode = responseNode.SelectSingleNode("phone");
                if (valueNode != null)
                    foundInfo.Phone = valueNode.InnerText;
                valueNode = responseNode.SelectSingleNode("email");
                if (valueNode != null)
                    foundInfo.Email = valueNode.InnerText;
                valueNode = responseNode.SelectSingleNode("fax");
                if (valueNode != null)
                    foundInfo.Fax = valueNode.InnerText;

                valueNode = responseNode.SelectSingleNode("type");
                if (valueNode != null)
                    foundInfo.CustomerType = CustomerType.Unknown;

                valueNode = responseNode.SelectSingleNode("typeinfo1");
                if (valueNode != null)
                    foundInfo.CustTypeInfo1 = valueNode.InnerText;
                valueNode = responseNode.SelectSingleNode("typeinfo2");
                if (valueNode != null)
                    foundInfo.CustTypeInfo2 = valueNode.InnerText;
                valueNode = responseNode.SelectSingleNode("typeinfo3");
                if (valueNode != null)
                    foundInfo.CustTypeInfo3 = valueNode.InnerText;

                valueNode = responseNode.SelectSingleNode("softlabel");
                if (valueNode != null)
                    foundInfo.SoftwareLabel = valueNode.InnerText;

                return foundInfo;
            }

            return ServerRegistrationInfo.InternalError;
        }

        /// <summary>
        /// Sends the rsme command to keep the session alive. The reply is parsed only so that a
        /// malformed body throws, and every exception is swallowed, so neither success nor failure
        /// reaches a listener.
        /// </summary>
        private void PerformKeepAliveRequest(Object o)
        {
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_serverUri);

                if (_useProxy)
                    webRequest.Proxy = new WebProxy(_proxyHost, _proxyPort);

                webRequest.AllowAutoRedirect = false;
                webRequest.UserAgent = "PeldaZo AutoTraq.NET Uplink/2.0";
                webRequest.ProtocolVersion = HttpVersion.Version10;
                webRequest.Method = "POST";
                webRequest.Timeout = (int)TimeSpan.FromSeconds(15).TotalMilliseconds;

                string connectionIdString = BytesToHex(_connectionId);
                if (connectionIdString != null)
                {
                    Console.WriteLine("Making RESUME request for DownlinkID: {0}", connectionIdString);
                    webRequest.Headers.Add("X-DLI16", connectionIdString);
                }

                _nonce++;
                webRequest.Headers.Add("X-NONCE", _nonce.ToString());
                webRequest.Headers.Add("X-NDIGEST", GenerateNonceDigest());
                webRequest.Headers.Add("X-NDIGEST-V2", GenerateNonceDigestV2());

                webRequest.KeepAlive = false;

                Stream postStream = webRequest.GetRequestStream();
                string requestXml = "<ttlsrq v=\"1.0\"><rsme/></ttlsrq>";
                byte[] byteArray = Encoding.ASCII.GetBytes(requestXml);
                postStream.Write(byteArray, 0, byteArray.Length);
                postStream.Close();

                HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    string responseXml = sr.ReadToEnd();
                    XmlDocument responseXmlDoc = new XmlDocument();
                    responseXmlDoc.LoadXml(responseXml);
                }
                response.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Asks for the list of customer types, sending _authType as the authmethod. This worker
        /// has no try/catch, so a network or parse error propagates out of the thread-pool callback
        /// and no event is raised. When it completes, the event always reports success, and the
        /// dictionary may be null.
        /// </summary>
        private void PerformGetCustomerTypesRequest(Object o)
        {
            Dictionary<int, string> customerTypes = null;

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_serverUri);

            if (_useProxy)
                webRequest.Proxy = new WebProxy(_proxyHost, _proxyPort);

            webRequest.AllowAutoRedirect = false;
            webRequest.UserAgent = "PeldaZo AutoTraq.NET Uplink/2.0";
            webRequest.ProtocolVersion = HttpVersion.Version10;
            webRequest.Method = "POST";
            webRequest.Timeout = (int)TimeSpan.FromSeconds(15).TotalMilliseconds;

            string connectionIdString = BytesToHex(_connectionId);
            if (connectionIdString != null)
            {
                Console.WriteLine("Making RESUME request for DownlinkID: {0}", connectionIdString);
                webRequest.Headers.Add("X-DLI16", connectionIdString);
            }

            _nonce++;
            webRequest.Headers.Add("X-NONCE", _nonce.ToString());
            webRequest.Headers.Add("X-NDIGEST", GenerateNonceDigest());
            webRequest.Headers.Add("X-NDIGEST-V2", GenerateNonceDigestV2());

            webRequest.KeepAlive = false;

            Stream postStream = webRequest.GetRequestStream();
            // Only _authType is escaped; the rest of the body is fixed text.
            string requestXml = "<ttlsrq v=\"1.0\"><cmd name=\"getcusttypes\" authmethod=\"" + EscapeXml(_authType) + "\"></cmd></ttlsrq>";
            byte[] byteArray = Encoding.ASCII.GetBytes(requestXml);
            postStream.Write(byteArray, 0, byteArray.Length);
            postStream.Close();

            HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                string responseXml = sr.ReadToEnd();
                XmlDocument responseXmlDoc = new XmlDocument();
                responseXmlDoc.LoadXml(responseXml);
                customerTypes = TryParseCustomerTypesResponseResult(responseXmlDoc);
            }
            response.Close();

            if (RequestComplete != null)
                RequestComplete(this, new RequestCompleteEventArgs("GETCUSTTYPES", true, null, customerTypes));
        }

        /// <summary>
        /// Builds an id-to-name map from the custtype children of custtypes; for example, a
        /// custtype with id "3" and text "Retail" gives {3: "Retail"}. Entries without an id, or
        /// with a non-integer id, are skipped, and a repeated id throws ArgumentException from
        /// Dictionary.Add. An invalid root or a missing custtypes element returns null, and an
        /// empty custtypes returns an empty map.
        /// </summary>
        private Dictionary<int, string> TryParseCustomerTypesResponseResult(XmlDocument xdoc)
        {
            Dictionary<int, string> foundTypes = new Dictionary<int, string>();

            if (!IsTTLSRPValid(xdoc))
                return null;

            XmlNode responseNode = xdoc.SelectSingleNode("ttlsrp/custtypes");
            if (responseNode != null)
            {
                XmlNodeList customerTypes = responseNode.SelectNodes("custtype");
                int customerTypeId;
                foreach (XmlNode ct in customerTypes)
                {
                    // The attribute is checked for presence before Value is read, so a custtype
                    // without an id is skipped instead of throwing.
                    if (ct.Attributes["id"] != null && ct.Attributes["id"].Value != null)
                    {
                        customerTypeId = 0;
                        if (int.TryParse(ct.Attributes["id"].Value, out customerTypeId))
                        {
                            foundTypes.Add(customerTypeId, ct.InnerText);
                        }
                    }
                }
                return foundTypes;
            }
            return null;
        }

        /// <summary>
        /// Sends the completed registration and reports the server's message as the event's result
        /// string. A null field on info that gets trimmed throws before the body is written, and
        /// the request is reported as failed.
        /// </summary>
        private void PerformFinishRegistrationRequest(Object o)
        {
            ServerRegistrationInfo info = (ServerRegistrationInfo) o;

            bool requestSuccess = true;
            string resultsMessage = null;
            Exception exception = null;
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_serverUri);
                webRequest.AllowAutoRedirect = false;
                webRequest.UserAgent = "PeldaZo AutoTraq.NET Uplink/2.0";
                webRequest.ProtocolVersion = HttpVersion.Version10;
                webRequest.Method = "POST";
                webRequest.KeepAlive = false;
                webRequest.Timeout = (int)TimeSpan.FromSeconds(15).TotalMilliseconds;

                if (_useProxy)
                    webRequest.Proxy = new WebProxy(_proxyHost, _proxyPort);

                string connectionIdString = BytesToHex(_connectionId);
                if (connectionIdString != null)
                {
                    Console.WriteLine("Making FINISHREG request for DownlinkID: {0}", connectionIdString);
                    webRequest.Headers.Add("X-DLI16", connectionIdString);
                }

                _nonce++;
                webRequest.Headers.Add("X-NONCE", _nonce.ToString());
                webRequest.Headers.Add("X-NDIGEST", GenerateNonceDigest());
                webRequest.Headers.Add("X-NDIGEST-V2", GenerateNonceDigestV2());

                webRequest.KeepAlive = false;

                Stream postStream = webRequest.GetRequestStream();
                string encodedkey = GenerateAESKeyAndRSAEncrypt();

                Version exeVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                
                // Elements are appended in a fixed order, and the body is closed after osver.
                string registrationInformation = "<ttlsrq v=\"1.0\"><cmd name=\"registrationrequest\">";
                // Not every parameter is required, so only send params if different from the 'originalRegistrationInfo'
                // System ID and Station Name are always sent, the other fields depend on whether the 'originalRegistrationInfo' existed
                if (_originalRegistrationInfo == null || String.Compare(_originalRegistrationInfo.Title ?? "", info.Title.Trim(), true) != 0)
                    registrationInformation += string.Format("<title>{0}</title>", EscapeXml(info.Title.Trim()));
                // Each text field follows the same rule: the baseline value, with null read as
                // empty, is compared case-insensitively with the trimmed new value. The element is
                // sent only if they differ or there is no baseline. A baseline of "Smith" and a
                // new " smith " compare equal, so lastname is left out.
                if (_originalRegistrationInfo == null || String.Compare(_originalRegistrationInfo.FirstName ?? "", info.FirstName.Trim(), true) != 0)
                    registrationInformation += string.Format("<firstname>{0}</firstname>", EscapeXml(info.FirstName.Trim()));
                if (_originalRegistrationInfo == null || String.Compare(_originalRegistrationInfo.LastName ?? "", info.LastName.Trim(), true) != 0)
                    registrationInformation += string.Format("<lastname>{0}</lastname>", EscapeXml(info.LastName.Trim()));
                if (_originalRegistrationInfo == null || String.Compare(_originalRegistrationInfo.Address ?? "", info.Address.Trim(), true) != 0)
                    registrationInformation += string.Format("<address>{0}</address>", EscapeXml(info.Address.Trim()));
                if (_originalRegistrationInfo == null || String.Compare(_originalRegistrationInfo.City ?? "", info.City.Trim(), true) != 0)
                    registrationInformation += string.Format("<city>{0}</city>", EscapeXml(info.City.Trim()));
                if (_originalRegistrationInfo == null || String.Compare(_originalRegistrationInfo.State ?? "", info.State.Trim(), true) != 0)
                    registrationInformation += string.Format("<state>{0}</state>", EscapeXml(info.State.Trim()));
                if (_originalRegistrationInfo == null || String.Compare(_originalRegistrationInfo.Zip ?? "", info.Zip.Trim(), true) != 0)
                    registrationInformation += string.Format("<zip>{0}</zip>", EscapeXml(info.Zip.Trim()));
                if (_originalRegistrationInfo == null || String.Compare(_originalRegistrationInfo.Country ?? "", info.Country.Trim(), true) != 0)
                    registrationInformation += string.Format("<country>{0}</country>", EscapeXml(info.Country.Trim()));
                if (_originalRegistrationInfo == null || String.Compare(_originalRegistrationInfo.Email ?? "", info.Email.Trim(), true) != 0)
                    registrationInformation += string.Format("<email>{0}</email>", EscapeXml(info.Email.Trim()));
                // Phone and fax are compared and sent after both sides pass through
                // Helper.RemoveNonAlphanumeric, and the sent value does not go through EscapeXml.
                if (_originalRegistrationInfo == null || String.Compare(Helper.RemoveNonAlphanumeric(_originalRegistrationInfo.Phone), Helper.RemoveNonAlphanumeric(info.Phone), true) != 0)
                    registrationInformation += string.Format("<phone>{0}</phone>", Helper.RemoveNonAlphanumeric(info.Phone));
                if (_originalRegistrationInfo == null || String.Compare(Helper.RemoveNonAlphanumeric(_originalRegistrationInfo.Fax), Helper.RemoveNonAlphanumeric(info.Fax), true) != 0)
                    registrationInformation += string.Format("<fax>{0}</fax>", Helper.RemoveNonAlphanumeric(info.Fax));

                // Customer type is compared with != on the CustomerType values and sent as its
                // numeric Id.
                if (_originalRegistrationInfo == null || _originalRegistrationInfo.CustomerType != info.CustomerType)
                    registrationInformation += string.Format("<custtype>{0}</custtype>", info.CustomerType.Id.ToString());
                if (_originalRegistrationInfo == null || String.Compare(_originalRegistrationInfo.CustTypeInfo1 ?? "", info.CustTypeInfo1.Trim(), true) != 0)
                    registrationInformation += string.Format("<typeinfo1>{0}</typeinfo1>", EscapeXml(info.CustTypeInfo1.Trim()));
                if (_originalRegistrationInfo == null || String.Compare(_originalRegistrationInfo.CustTypeInfo2 ?? "", info.CustTypeInfo2.Trim(), true) != 0)
                    registrationInformation += string.Format("<typeinfo2>{0}</typeinfo2>", EscapeXml(info.CustTypeInfo2.Trim()));
                if (_originalRegistrationInfo == null || String.Compare(_originalRegistrationInfo.CustTypeInfo3 ?? "", info.CustTypeInfo3.Trim(), true) != 0)
                    registrationInformation += string.Format("<typeinfo3>{0}</typeinfo3>", EscapeXml(info.CustTypeInfo3.Trim()));

                // The baseline here is not coalesced. String.Compare orders null before any
                // string, so a null baseline label counts as different and the label is sent.
                if (_originalRegistrationInfo == null || String.Compare(_originalRegistrationInfo.SoftwareLabel, info.SoftwareLabel.Trim().ToUpper(), true) != 0)
                    registrationInformation += string.Format("<softlabel>{0}</softlabel>", EscapeXml(info.SoftwareLabel.Trim().ToUpper()));

                // Cradle label, system id, station and OS version are sent on every request,
                // whatever the baseline holds.
                registrationInformation += string.Format("<cradlelabel>{0}</cradlelabel>", EscapeXml(info.CradleLabel.Trim().ToUpper()));
                registrationInformation += string.Format("<sysid>{0}</sysid><station>{1}</station>", EscapeXml(info.SystemID.Trim().ToUpper()), EscapeXml(info.StationName.Trim()));
                string osVer = Helper.GetOSNameAndVersion();
                // The OS string is cut to its first 47 characters before it is escaped.
                if (osVer.Length > 47)
                    osVer = osVer.Substring(0, 47);
                registrationInformation += string.Format("<osver>{0}</osver>", EscapeXml(osVer));

                registrationInformation += "</cmd></ttlsrq>";
                byte[] byteArray = Encoding.ASCII.GetBytes(registrationInformation);
                postStream.Write(byteArray, 0, byteArray.Length);
                postStream.Close();

                HttpWebResponse response = (HttpWebResponse) webRequest.GetResponse();
                
                if (response.Headers["X-DLI16"] != null)
                    _connectionId = HexToBytes(response.Headers["X-DLI16"]);

                if (response.Headers["X-NONCE"] != null)
                {
                    byte[] nonceBytes = Convert.FromBase64String(response.Headers["X-NONCE"]);
                    _nonce = BitConverter.ToUInt64(nonceBytes, 8);
                }

                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    string responseXml = sr.ReadToEnd();
                    XmlDocument responseXmlDoc = new XmlDocument();
                    responseXmlDoc.LoadXml(responseXml);
                    // The parsed message, or null, becomes the FINISHREG event result even when
                    // the request itself succeeded.
                    resultsMessage = TryParseFinishRegistrationCommandResponse(responseXmlDoc);
                }
                response.Close();
            }
            catch (Exception ex)
            {
                requestSuccess = false;
                exception = ex;
            }

            if (RequestComplete != null)
                RequestComplete(this, new RequestCompleteEventArgs("FINISHREG", requestSuccess, exception, resultsMessage));
        }

        /// <summary>
        /// Returns the text of reg_result only when its result attribute is exactly "OK". An
        /// invalid root, an int_err element, any other result, or no reg_result all return null. A
        /// reg_result without a result attribute throws, and the caller reports failure.
        /// </summary>
        private string TryParseFinishRegistrationCommandResponse(XmlDocument xdoc)
        {
            if (!IsTTLSRPValid(xdoc))
                return null;
            
            XmlNode responseNode = xdoc.SelectSingleNode("ttlsrp/int_err");
            if (responseNode != null)
                return null;

            responseNode = xdoc.SelectSingleNode("ttlsrp/reg_result");
            if (responseNode != null)
            {
                string statusResult = responseNode.Attributes["result"].Value;

                if (statusResult == "OK")
                    return responseNode.InnerText;
                else
                    return null;
            }

            return null;
        }

        /// <summary>
        /// Logs a user in with two round trips under a separate user agent. The first sends the
        /// username and, on a valid reply with result OK, takes the Base64 opaque value and salt
        /// from authenticate_session. The second sends a digest of username, password, opaque and
        /// salt built by GenerateChallengeDigest. The last result attribute read, such as
        /// AUTH_SUCCESS, is what AuthSessionRequestComplete reports.
        /// </summary>
        private void PerformSessionAuthenticateRequest(Object o)
        {
            bool requestSuccess = true;
            string responseResult = "";
            string password = o as string;

            // Replaced only when step one returns OK; otherwise step two hashes these initial
            // arrays.
            byte[] opaque = new byte[16];
            byte[] salt = new byte[26];
            Exception exception = null;
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_serverUri);

                if (_useProxy)
                    webRequest.Proxy = new WebProxy(_proxyHost, _proxyPort);

                webRequest.AllowAutoRedirect = false;
                webRequest.UserAgent = "TTAdmin2010";
                webRequest.ProtocolVersion = HttpVersion.Version10;
                webRequest.Method = "POST";

                string connectionIdString = BytesToHex(_connectionId);
                if (connectionIdString != null)
                    webRequest.Headers.Add("X-DLI16", connectionIdString);

                _nonce++;
                webRequest.Headers.Add("X-NONCE", _nonce.ToString());
                webRequest.Headers.Add("X-NDIGEST", GenerateNonceDigest());
                webRequest.Headers.Add("X-NDIGEST-V2", GenerateNonceDigestV2());

                webRequest.KeepAlive = false;

                Stream postStream = webRequest.GetRequestStream();
                // Step one sends only the escaped username; the password is used locally to build
                // the digest in step two.
                string requestXml = "<ttlsrq><cmd name=\"authenticate_session\" method=\"userandpassword\"><username>" + EscapeXml(_sessionAuthUsername) + "</username></cmd></ttlsrq>";
                byte[] byteArray = Encoding.ASCII.GetBytes(requestXml);
                postStream.Write(byteArray, 0, byteArray.Length);
                postStream.Close();

                HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    string responseXml = sr.ReadToEnd();
                    XmlDocument responseXmlDoc = new XmlDocument();
                    responseXmlDoc.LoadXml(responseXml);

                    if (IsTTLSRPValid(responseXmlDoc))
                    {
                        responseResult = TryGetAttribute(responseXmlDoc, "ttlsrp/authenticate_session", "result");
                        if (responseResult == "OK")
                        {
                            // A missing opaque or salt attribute on an OK reply throws, inside
                            // TryGetAttribute or the Base64 decode, and ends the login as failed.
                            opaque = Convert.FromBase64String(TryGetAttribute(responseXmlDoc, "ttlsrp/authenticate_session", "opaque"));
                            salt = Convert.FromBase64String(TryGetAttribute(responseXmlDoc, "ttlsrp/authenticate_session", "salt"));
                        }
                    }
                }
                response.Close();
            }
            catch (Exception ex)
            {
                requestSuccess = false;
                exception = ex;
            }

            // Step two is skipped only when step one threw; a non-OK result still goes on to send
            // a digest.
            if (requestSuccess)
            {
                try
                {
                    HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_serverUri);

                    if (_useProxy)
                        webRequest.Proxy = new WebProxy(_proxyHost, _proxyPort);

                    webRequest.AllowAutoRedirect = false;
                    webRequest.UserAgent = "TTAdmin2010";
                    webRequest.ProtocolVersion = HttpVersion.Version10;
                    webRequest.Method = "POST";

                    string connectionIdString = BytesToHex(_connectionId);
                    if (connectionIdString != null)
                        webRequest.Headers.Add("X-DLI16", connectionIdString);

                    _nonce++;
                    webRequest.Headers.Add("X-NONCE", _nonce.ToString());
                    webRequest.Headers.Add("X-NDIGEST", GenerateNonceDigest());
                    webRequest.Headers.Add("X-NDIGEST-V2", GenerateNonceDigestV2());

                    webRequest.KeepAlive = false;

                    Stream postStream = webRequest.GetRequestStream();

                    byte[] digest = GenerateChallengeDigest(_sessionAuthUsername, password, opaque, salt);

                    // The Base64 digest is the whole payload; the username is not repeated in this
                    // step.
                    string requestXml = "<ttlsrq><cmd name=\"authenticate_session\"><digest>" + Convert.ToBase64String(digest) + "</digest></cmd></ttlsrq>";
                    byte[] byteArray = Encoding.ASCII.GetBytes(requestXml);
                    postStream.Write(byteArray, 0, byteArray.Length);
                    postStream.Close();

                    HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    {
                        string responseXml = sr.ReadToEnd();
                        XmlDocument responseXmlDoc = new XmlDocument();
                        responseXmlDoc.LoadXml(responseXml);
                        if (IsTTLSRPValid(responseXmlDoc))
                        {
                            // If the second reply has an invalid root, responseResult keeps the
                            // value from step one.
                            responseResult = TryGetAttribute(responseXmlDoc, "ttlsrp/authenticate_session", "result");
                            bool authenticated = responseResult == "AUTH_SUCCESS";
                        }
                    }
                    response.Close();
                }
                catch (Exception ex)
                {
                    requestSuccess = false;
                    exception = ex;
                }
            }

            if (AuthSessionRequestComplete != null)
                AuthSessionRequestComplete(this, new AuthSessionRequestEventArgs(requestSuccess, exception, responseResult));
        }

        /// <summary>
        /// Computes SHA-1(salt + password), then SHA-1(username + opaque + first hash), with
        /// strings encoded as ASCII; the 20 in secondInput's size is the SHA-1 output length. For a
        /// 26-byte salt, an 8-character password, a 5-character username and a 16-byte opaque, the
        /// two inputs are 34 and 41 bytes. The 20-byte result becomes 28 characters when the caller
        /// Base64-encodes it.
        /// </summary>
        public byte[] GenerateChallengeDigest(string username, string password, byte[] opaque, byte[] salt)
        {
            byte[] passBytes = Encoding.ASCII.GetBytes(password);
            byte[] inputBytes = new byte[passBytes.Length + salt.Length];

            byte[] usernameBytes = Encoding.ASCII.GetBytes(username);
            byte[] secondInput = new byte[opaque.Length + 20 + usernameBytes.Length];

            byte[] hash = null;

            // Salt comes first, then the password bytes.
            Array.Copy(salt, inputBytes, salt.Length);
            Array.Copy(passBytes, 0, inputBytes, salt.Length, passBytes.Length);

            SHA1Managed sha1 = new SHA1Managed();
            sha1.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
            hash = (byte[])sha1.Hash.Clone();

            // Username first, then opaque, then the first hash, filling secondInput exactly.
            Array.Copy(usernameBytes, secondInput, usernameBytes.Length);
            Array.Copy(opaque, 0, secondInput, usernameBytes.Length, opaque.Length);
            Array.Copy(hash, 0, secondInput, usernameBytes.Length + opaque.Length, hash.Length);

            sha1 = new SHA1Managed();
            sha1.TransformFinalBlock(secondInput, 0, secondInput.Length);
            hash = (byte[])sha1.Hash.Clone();

            return hash;
        }

        /// <summary>
        /// Accepts the reply only if its first node is an element named ttlsrp with v equal to
        /// "1.0". A reply that opens with an XML declaration or a comment has a different first
        /// node and is rejected. A ttlsrp without a v attribute throws NullReferenceException
        /// instead of returning false.
        /// </summary>
        private bool IsTTLSRPValid(XmlDocument xdoc)
        {
            if (xdoc == null)
                return false;

            if (!xdoc.HasChildNodes)
                return false;

            if (xdoc.FirstChild.Name != "ttlsrp")
                return false;

            if (xdoc.FirstChild.Attributes["v"].Value != "1.0")
                return false;

            return true;
        }

        /// <summary>
        /// Returns null when the path matches no node; when the node exists but lacks the
        /// attribute, the Value access throws NullReferenceException.
        /// </summary>
        private string TryGetAttribute(XmlDocument xdoc, string path, string attrName)
        {
            string foundValue = null;
            XmlNode node = xdoc.SelectSingleNode(path);
            if (node != null)
            {
                foundValue = node.Attributes[attrName].Value;
            }

            return foundValue;
        }

        /// <summary>
        /// Builds a 32-byte block: six fixed ASCII bytes at the start, zeros in bytes 6 to 23, and
        /// the nonce's eight BitConverter bytes, in machine order, in bytes 24 to 31. It returns
        /// the Base64 of the block's SHA-1 hash, 28 characters. It reads _nonce as it stands, so
        /// callers raise the nonce first.
        /// </summary>
        private string GenerateNonceDigest()
        {
            byte[] nonceBytes = BitConverter.GetBytes(_nonce);

            byte[] plainOriginalBytes = new byte[32];
            
            // clear all bytes
            for (int i=0; i<32; i++)
                plainOriginalBytes[i] = 0;

            plainOriginalBytes[0] = (byte)'T';
            plainOriginalBytes[1] = (byte)'r';
            plainOriginalBytes[2] = (byte)'i';
            plainOriginalBytes[3] = (byte)'T';
            plainOriginalBytes[4] = (byte)'e';
            plainOriginalBytes[5] = (byte)'q';

            // move the nonceBytes into the last 8 bytes of the fake PeldaZo: sequence
            Array.Copy(nonceBytes, 0, plainOriginalBytes, 24, nonceBytes.Length);

            // compute the sha1 hash of the 32-byte block
            SHA1Managed sha1 = new SHA1Managed();
            sha1.TransformFinalBlock(plainOriginalBytes, 0, 32);

            return Convert.ToBase64String(sha1.Hash);
        }

        /// <summary>
        /// Builds the same 32-byte block as GenerateNonceDigest, encrypts it with AES-128-CBC under
        /// aesKey and aesIV, and returns the Base64 SHA-1 of the ciphertext. The block is exactly
        /// two AES blocks, so zero padding adds nothing and the ciphertext is 32 bytes. A session
        /// key must already exist, or CreateEncryptor throws.
        /// </summary>
        private string GenerateNonceDigestV2()
        {
            byte[] nonceBytes = BitConverter.GetBytes(_nonce);

            byte[] plainOriginalBytes = new byte[32];

            // clear all bytes
            for (int i = 0; i < 32; i++)
                plainOriginalBytes[i] = 0;

            plainOriginalBytes[0] = (byte)'T';
            plainOriginalBytes[1] = (byte)'r';
            plainOriginalBytes[2] = (byte)'i';
            plainOriginalBytes[3] = (byte)'T';
            plainOriginalBytes[4] = (byte)'e';
            plainOriginalBytes[5] = (byte)'q';

            // move the nonceBytes into the last 8 bytes of the fake PeldaZo: sequence
            Array.Copy(nonceBytes, 0, plainOriginalBytes, 24, nonceBytes.Length);

            // rijndael-encrypt the nonce into the digest
            RijndaelManaged rijAlg = (RijndaelManaged)RijndaelManaged.Create();
            rijAlg.BlockSize = 128;
            rijAlg.KeySize = 128;
            rijAlg.Mode = CipherMode.CBC;
            rijAlg.Padding = PaddingMode.Zeros;

            ICryptoTransform encryptor = rijAlg.CreateEncryptor(aesKey, aesIV);

            MemoryStream msEncrypt = new MemoryStream();
            // Disposing the CryptoStream runs its final-block step, so the ciphertext is read from
            // msEncrypt only after the using block ends.
            using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
            {
                csEncrypt.Write(plainOriginalBytes, 0, 32);
            }
            byte[] encryptedBytes = msEncrypt.ToArray();

            // compute the sha1 hash of the rijndael-encrypted 32-byte block
            SHA1Managed sha1 = new SHA1Managed();
            sha1.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);

            return Convert.ToBase64String(sha1.Hash);
        }
    }
}
