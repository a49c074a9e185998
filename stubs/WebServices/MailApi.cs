// Part of the web services stand-in: the mail API that MailService calls at http://api.mailer.example/1.0/
// (init, verifyemail/<address>, sendmail/<project>:<nonce>/template-<template>/<address>). It accepts an
// address of the form name@domain.tld and answers INVALID for any other; each sent message (recipient,
// project, template, variables, tags) is kept as <mail>/<number>.txt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WebServices
{
    class MailApi
    {
        private static readonly Regex AddressPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]+$");

        private readonly string _folder;
        private readonly HashSet<string> _sessions = new HashSet<string>();
        private readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();

        public MailApi(string folder)
        {
            _folder = folder;
            Directory.CreateDirectory(folder);
        }

        public void Handle(HttpListenerContext context)
        {
            // Segments stay escaped until split, so an escaped '/' or ':' inside a value does not split it.
            string[] path = context.Request.Url.AbsolutePath.TrimStart('/').Split('/');
            string method = context.Request.HttpMethod;

            if (method == "GET" && path.Length == 2 && path[0] == "1.0" && path[1] == "init")
                Init(context);
            else if (method == "GET" && path.Length == 3 && path[0] == "1.0" && path[1] == "verifyemail")
                Program.Reply(context, IsAcceptable(Uri.UnescapeDataString(path[2])) ? "<Success>VALID</Success>" : "<Error>INVALID</Error>");
            else if (method == "POST" && path.Length == 5 && path[0] == "1.0" && path[1] == "sendmail" && path[3].StartsWith("template-"))
                Send(context, path[2], Uri.UnescapeDataString(path[3].Substring("template-".Length)), Uri.UnescapeDataString(path[4]));
            else
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
        }

        /// <summary>
        /// Opens a session; its nonce goes into the send URLs.
        /// </summary>
        private void Init(HttpListenerContext context)
        {
            byte[] bytes = new byte[16];
            _random.GetBytes(bytes);
            string nonce = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            _sessions.Add(nonce);
            Program.Reply(context, "<Success>" + nonce + "</Success>");
        }

        private void Send(HttpListenerContext context, string projectAndNonce, string template, string address)
        {
            int colon = projectAndNonce.LastIndexOf(':');
            string project = colon < 0 ? "" : Uri.UnescapeDataString(projectAndNonce.Substring(0, colon));
            string nonce = colon < 0 ? "" : projectAndNonce.Substring(colon + 1);

            MultipartForm form = MultipartForm.Read(context.Request);
            if (!_sessions.Contains(nonce))
            {
                Program.Reply(context, "<Error>Unknown session.</Error>");
                return;
            }
            if (!IsAcceptable(address))
            {
                Program.Reply(context, "<Error>INVALID</Error>");
                return;
            }

            // A variable sent more than once keeps its last value.
            SortedDictionary<string, string> variables = new SortedDictionary<string, string>();
            List<string> tags = new List<string>();
            foreach (FormPart part in form.Parts)
            {
                Match variable = Regex.Match(part.Name ?? "", @"^vars\[(?<name>.*)\]$");
                if (variable.Success)
                    variables[Uri.UnescapeDataString(variable.Groups["name"].Value)] = part.Value;
                else if (part.Name == "tags[]")
                    tags.Add(part.Value);
            }

            StringBuilder message = new StringBuilder();
            message.AppendFormat("To: {0}\r\nProject: {1}\r\nTemplate: {2}\r\n", address, project, template);
            foreach (KeyValuePair<string, string> variable in variables)
                message.AppendFormat("Variable: {0} = {1}\r\n", variable.Key, variable.Value);
            foreach (string tag in tags)
                message.AppendFormat("Tag: {0}\r\n", tag);

            int number = Program.NextNumber(_folder);
            File.WriteAllText(Path.Combine(_folder, number + ".txt"), message.ToString());
            Program.Reply(context, "<Success>" + number + "</Success>");
        }

        private static bool IsAcceptable(string address)
        {
            return AddressPattern.IsMatch(address);
        }
    }
}
