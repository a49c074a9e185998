// Part of the web services stand-in: the bug tracker that BugReport.Submit posts crash reports to
// (POST https://api.bugtracker.example/1.0/reportbugz). Each report is kept in its own folder
// <bugs>/<number>/ (report.txt with the fields, and the attachments), and the answer carries the new bug number.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace WebServices
{
    class BugTracker
    {
        private readonly string _folder;

        public BugTracker(string folder)
        {
            _folder = folder;
            Directory.CreateDirectory(folder);
        }

        public void Handle(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/1.0/reportbugz")
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                return;
            }

            MultipartForm form = MultipartForm.Read(context.Request);
            if (String.IsNullOrEmpty(form.GetValue("Description")) || String.IsNullOrEmpty(form.GetValue("Project")))
            {
                Program.Reply(context, "<Error>A report needs a Description and a Project.</Error>");
                return;
            }

            int number = Program.NextNumber(_folder);
            string bugFolder = Path.Combine(_folder, number.ToString());
            Directory.CreateDirectory(bugFolder);

            StringBuilder report = new StringBuilder();
            foreach (FormPart part in form.Parts)
            {
                if (part.FileName == null)
                {
                    report.AppendFormat("{0}: {1}\r\n", part.Name, part.Value);
                    continue;
                }

                // BugReport adds ".txt" to the name of a text attachment; the tracker takes it off again.
                string fileName = Path.GetFileName(part.FileName);
                if (String.Compare(part.ContentType, "text/plain", true) == 0 && fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                    fileName = fileName.Substring(0, fileName.Length - 4);
                File.WriteAllBytes(Path.Combine(bugFolder, fileName), part.Data);
                report.AppendFormat("Attachment: {0} ({1} bytes)\r\n", fileName, part.Data.Length);
            }
            File.WriteAllText(Path.Combine(bugFolder, "report.txt"), report.ToString());

            Program.Reply(context, String.Format("<Success><bug number=\"{0}\" /></Success>", number));
        }
    }
}
