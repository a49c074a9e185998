// Part of the web services stand-in: reads a multipart/form-data request body (the bug tracker's and the mail
// API's posts) into its fields and files.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace WebServices
{
    class MultipartForm
    {
        /// <summary>
        /// Bytes 0-255 map one to one onto characters, so file contents pass through unchanged.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private readonly List<FormPart> _parts = new List<FormPart>();

        public IList<FormPart> Parts
        {
            get { return _parts; }
        }

        /// <summary>
        /// The value of the first field of that name, or null.
        /// </summary>
        public string GetValue(string name)
        {
            foreach (FormPart part in _parts)
            {
                if (part.FileName == null && part.Name == name)
                    return part.Value;
            }
            return null;
        }

        public static MultipartForm Read(HttpListenerRequest request)
        {
            MultipartForm form = new MultipartForm();
            Match boundary = Regex.Match(request.ContentType ?? "", "boundary=\"?(?<b>[^\";]+)");
            if (!boundary.Success)
                return form;

            string body = Latin1.GetString(Program.ReadBody(request));
            string[] sections = body.Split(new string[] { "--" + boundary.Groups["b"].Value }, StringSplitOptions.None);

            // The text before the first delimiter is a preamble; a section starting with "--" follows the last one.
            for (int i = 1; i < sections.Length && !sections[i].StartsWith("--"); i++)
            {
                string section = sections[i];
                if (section.StartsWith("\r\n"))
                    section = section.Substring(2);
                int headersEnd = section.IndexOf("\r\n\r\n");
                if (headersEnd < 0)
                    continue;

                string headers = section.Substring(0, headersEnd);
                string content = section.Substring(headersEnd + 4);
                // The line break before the next delimiter belongs to the delimiter.
                if (content.EndsWith("\r\n"))
                    content = content.Substring(0, content.Length - 2);

                FormPart part = new FormPart();
                part.Name = Header(headers, @";\s*name=""(?<v>[^""]*)""");
                part.FileName = Header(headers, @";\s*filename=""?(?<v>[^"";\r\n]*)");
                part.ContentType = Header(headers, @"^Content-Type:\s*(?<v>[^\r\n]*)");
                part.Data = Latin1.GetBytes(content);
                part.Value = content.TrimEnd('\r', '\n');
                form._parts.Add(part);
            }
            return form;
        }

        private static string Header(string headers, string pattern)
        {
            Match match = Regex.Match(headers, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
            return match.Success ? match.Groups["v"].Value.Trim() : null;
        }
    }

    class FormPart
    {
        public string Name;
        public string FileName;
        public string ContentType;
        public byte[] Data;
        /// <summary>
        /// The content as text, without trailing line breaks.
        /// </summary>
        public string Value;
    }
}
