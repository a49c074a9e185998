using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;

namespace MELNERA.API.Mail
{
    /// <summary>
    /// An interface to the Mail API.
    /// </summary>
    public class MailService
    {
        /// <summary>
        /// All three endpoints are fixed per process; the verify and send URLs end in a slash so
        /// that a relative segment resolves under them and does not replace the last segment.
        /// </summary>
        private static readonly Uri _initApiUrl = new Uri(@"http://api.mailer.example/1.0/init");
        private static readonly Uri _sendApiUrl = new Uri(@"http://api.mailer.example/1.0/sendmail/");
        private static readonly Uri _verifyApiUrl = new Uri(@"http://api.mailer.example/1.0/verifyemail/");
        /// <summary>
        /// Set only after the init call returns a Success element; until then every public call
        /// retries initialization.
        /// </summary>
        private bool _isInitialized = false;

        /// <summary>
        /// One cookie container is shared by init, verify and send, so session cookies set by init
        /// travel with every later request of this instance.
        /// </summary>
        private CookieContainer _cookieJar;
        /// <summary>
        /// Caches lower-cased addresses already confirmed, so SendMessage skips a second verify
        /// round trip for the same address in any casing.
        /// </summary>
        private HashSet<string> _verifiedAddresses;
        private string _sessionNonce = "";

        /// <summary>
        /// Initializes a new instance of MailService class.
        /// </summary>
        public MailService()
        {
            _cookieJar = new CookieContainer();
            _verifiedAddresses = new HashSet<string>();
        }

        /// <summary>
        /// Initialization of the sender API.
        /// </summary>
        private void EnsureInit()
        {
            // A failed init leaves the flag false, so the next call makes a new request instead of
            // using a half-built session.
            if (!_isInitialized)
            {
                // Construct and prepare the request.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_initApiUrl);
                request.CookieContainer = _cookieJar;
                // Execute the request.
                using (WebResponse response = request.GetResponse())
                {
                    if (response != null)
                    {
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            // Parse the XML answer.
                            string result = reader.ReadToEnd().Trim();
                            // The reply is matched as text rather than parsed as XML; the Success
                            // body becomes the session nonce that SendMessage puts into its URL.
                            Match match = Regex.Match(result, "<Success>(?<message>.*)</Success>", RegexOptions.IgnoreCase);
                            if (match.Success)
                            {
                                _sessionNonce = match.Groups["message"].Value;
                                _isInitialized = true;
                            }
                        }
                    }
                }
                // An Error reply, a reply with no Success element and an empty reply all end here.
                // Network or HTTP errors surface earlier as WebException from GetResponse.
                if (!_isInitialized)
                    throw new APIResultException("MailService initialization failed.", "API.Init");
            }
        }

        /// <summary>
        /// Checks the existence of the specified e-mail address.
        /// </summary>
        /// <param name="address">The e-mail address to verify.</param>
        /// <returns>True if the e-mail address exists, otherwise False.</returns>
        public bool VerifyAddress(string address)
        {
            string result = null;

            // Init must run first so that the session cookies are in the jar before the verify
            // request goes out.
            EnsureInit();

            Uri apiUrl = new Uri(_verifyApiUrl, EscapePathSegment(address));

            // Construct and prepare the request.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(apiUrl);
            request.CookieContainer = _cookieJar;

            // Execute the request.
            using (WebResponse response = request.GetResponse())
            {
                if (response != null)
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        result = reader.ReadToEnd().Trim();
                    }
                }
            }

            // Only a positive result is cached; an INVALID reply returns false and is asked again
            // on the next call.
            if (ParseVerifyEmailResult(result))
            {
                _verifiedAddresses.Add(address.ToLower());
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends an e-mail message.
        /// </summary>
        /// <param name="address">E-mail address of the receiver.</param>
        /// <param name="mailMessage">The message of the e-mail.</param>
        public void SendMessage(string address, Message mailMessage)
        {
            if (mailMessage == null)
                throw new ArgumentNullException("mailMessage");

            EnsureInit();

            // address.ToLower() throws NullReferenceException for a null address before any
            // request is made.
            if (!_verifiedAddresses.Contains(address.ToLower()))
                if (!VerifyAddress(address))
                    throw new APIResultException("The e-mail address \"" + address + "\" failed validation.", "Mail.SendMessage");

            // Placeholder order differs from argument order: the result is send URL + project +
            // ":" + nonce + "/template-" + template + "/" + address, for example
            // ".../sendmail/proj:abc/template-welcome/a%40b.org".
            Uri apiUrl = new Uri(string.Format("{0}{1}:{4}/template-{2}/{3}", _sendApiUrl.ToString(), EscapePathSegment(mailMessage.Project), EscapePathSegment(mailMessage.Template), EscapePathSegment(address), _sessionNonce));

            // Construct and prepare the request.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(apiUrl);
            request.CookieContainer = _cookieJar;

            // Create the multipart form data.
            string boundary = string.Format("----------------------------{0}", Guid.NewGuid().ToString("N"));
            // The boundary holds a random GUID, so it cannot realistically appear inside a field
            // value.
            request.ContentType = string.Format("multipart/form-data; boundary={0}", boundary);
            request.Method = "POST";
            using (Stream memStream = request.GetRequestStream())
            {
                // Values are written as ASCII, so any non-ASCII character in a variable or tag
                // reaches the service as "?".
                using (StreamWriter writer = new StreamWriter(memStream, Encoding.ASCII))
                {
                    // Output variables.
                    writer.AutoFlush = true;
                    string formdataTemplate1 = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"vars[{0}]\";\r\n\r\n{1}\r\n";
                    foreach (KeyValuePair<string, string> item in mailMessage.GetVariables())
                    {
                        string formitem = string.Format(formdataTemplate1, EscapeFormName(item.Key), item.Value);
                        writer.Write(formitem);
                    }

                    string formdataTemplate2 = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"vars[{0}]\";\r\n\r\n{1}\r\n";
                    foreach (KeyValuePair<string, string> item in mailMessage.GetVariables())
                    {
                        string formitem = string.Format(formdataTemplate2, EscapeFormName(item.Key), item.Value);
                        writer.Write(formitem);
                    }

                    // Output tags.
                    string formdataTemplate3 = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"tags[]\";\r\n\r\n{0}\r\n";
                    foreach (string item in mailMessage.GetTags())
                    {
                        string formitem = string.Format(formdataTemplate3, item);
                        writer.Write(formitem);
                    }

                    // Close.
                    writer.Write("\r\n--" + boundary + "--\r\n");
                    memStream.Close();
                }
            }

            // Send the message.
            WebResponse response = request.GetResponse();
            using (response)
            {
                string result = null;
                if (response != null)
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        result = reader.ReadToEnd().Trim();
                    }
                }

                // The result is parsed only to turn an Error reply or an unknown reply into
                // APIResultException; the returned value is ignored.
                ParseSendMessageResult(result);
            }
        }

        /// <summary>
        /// Escapes a value for use as a single URL path segment.
        /// </summary>
        private static string EscapePathSegment(string value)
        {
            return value == null ? string.Empty : Uri.EscapeDataString(value);
        }

        /// <summary>
        /// Escapes a form field name for use inside a quoted Content-Disposition parameter.
        /// </summary>
        private static string EscapeFormName(string name)
        {
            // Quotes and CR/LF in a name would end the quoted parameter or the header line, so
            // they are percent-encoded; a null name throws.
            return name.Replace("\"", "%22").Replace("\r", "%0D").Replace("\n", "%0A");
        }

        /// <summary>
        /// Parses the result answer from the mail API.
        /// </summary>
        /// <param name="result">The full document of the XML answer.</param>
        /// <returns>Session ID. An exception will be thrown when this method fails.</returns>
        private string ParseSendMessageResult(string result)
        {
            if (result != null)
            {
                Match match = Regex.Match(result, "<Success>(?<message>.*)</Success>", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    return match.Groups["message"].Value;
                }

                match = Regex.Match(result, "<Error>(?<message>.*)</Error>", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    throw new APIResultException(match.Groups["message"].Value, "Mail.SendMessage");
                }
            }

            // Reached for a null reply, or for a reply that has neither a Success nor an Error
            // element.
            throw new APIResultException("Unable to process API result.", "Mail.SendMessage");
        }

        /// <summary>
        /// Parses the result answer from the mail API.
        /// </summary>
        /// <param name="result">The full document of the XML answer.</param>
        /// <returns>True if the e-mail address exists, False otherwise. An exception will be thrown when this method fails.</returns>
        private bool ParseVerifyEmailResult(string result)
        {
            if (result != null)
            {
                Match match = Regex.Match(result, "<Success>(?<message>.*)</Success>", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    return true;
                }

                match = Regex.Match(result, "<Error>(?<message>.*)</Error>", RegexOptions.IgnoreCase);
                // INVALID, in any casing, is the one Error that means the address does not exist
                // rather than the call failing.
                if (match.Success && string.Compare(match.Groups["message"].Value, "INVALID", true) == 0)
                {
                    return false;
                }
                if (match.Success)
                {
                    throw new APIResultException(match.Groups["message"].Value, "Mail.VerifyEmail");
                }
            }

            throw new APIResultException("Unable to process API result.", "Mail.VerifyEmail");
        }

    }
}
