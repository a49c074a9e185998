using ICSharpCode.SharpZipLib.Zip;
using System;

using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using System.Management;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Collections;
using System.Text.RegularExpressions;

namespace MELNERA.API.Runtime
{
    /// <summary>
    /// A bug report can be submitted by a customer to 
    /// monitor and track the success of an application.
    /// </summary>
    public class BugReport
    {
        /// <summary>
        /// Create a bug report in preperation to submit.
        /// </summary>
        public BugReport(string project, string area)
        {
            // ForceNewBug starts false, so the server may match a similar existing report unless a
            // caller opts in.
            Project = project;
            Area = area;
            ForceNewBug = false;
        }

        /// <summary>
        /// Gets the mime type of a processed file. Based on the extension.
        /// </summary>
        /// <param name="filePath">Target file path. The filename is ignored and only the extension matters.</param>
        /// <returns>Mime type string for use as data type in transmission</returns>
        public string GetMimeType(string filePath)
        {
            var ext = Path.GetExtension(filePath).ToLowerInvariant().TrimStart('.');

            // A missing extension is treated as plain text, so extension-less log files get a text
            // type.
            if (ext == "" || ext == "txt" || ext == "text" || ext == "log" || ext == "dat" || ext == "data")
                return "text/plain";
            if (ext == "html" || ext == "htm")
                return "text/html";
            if (ext == "xml")
                return "application/xml";
            if (ext == "jpg" || ext == "jpeg")
                return "image/jpeg";
            if (ext == "gif")
                return "image/gif";
            if (ext == "png")
                return "image/png";
            // These image formats get the generic "application/image" type instead of a specific
            // image subtype.
            if (ext == "bmp" || ext == "tif" || ext == "tiff")
                return "application/image";
            if (ext == "pdf")
                return "application/pdf";
            return "application/octet-stream";
        }

        /// <summary>
        /// Zips every existing file in sourceFiles into outputStream at the highest compression.
        /// Missing files are skipped. If none of the files exists, nothing is written and the
        /// multipart part stays empty. Read or archive errors are swallowed, so the submission goes
        /// on with whatever was written.
        /// </summary>
        private void CreateArchive(System.IO.Stream outputStream, IEnumerable<string> sourceFiles)
        {
            // If no files are provided, simply return
            var zipFile = false;
            // Pre-scan for at least one existing file, so an empty zip is never written into the
            // request.
            foreach (var file in sourceFiles)
                if (System.IO.File.Exists(file))
                {
                    zipFile = true;
                    break;
                }

            if (!zipFile)
                return;

            try
            {
                using (ZipOutputStream zipStream = new ZipOutputStream(outputStream))
                {
                    // The archive writes straight into the HTTP request stream, so it must not
                    // close that stream; the closing boundary is still written to it after the
                    // archive finishes.
                    zipStream.IsStreamOwner = false;
                    // Level 9 is the highest SharpZipLib compression, which trades CPU for upload
                    // size.
                    zipStream.SetLevel(9);

                    foreach (string srcFile in sourceFiles)
                    {
                        ZipEntry entry = null;
                        try
                        {
                            if (System.IO.File.Exists(srcFile))
                            {
                                var info = new System.IO.FileInfo(srcFile);
                                // FileShare.ReadWrite lets the file be read while another process,
                                // such as an active logger, still holds it open for writing.
                                using (var srcStream = System.IO.File.Open(srcFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                                {
                                    // Assign each file a name, number and other attributes here.
                                    entry = new ZipEntry(ZipEntry.CleanName(System.IO.Path.GetFileName(srcFile)));
                                    // Size and date come from the FileInfo taken before the file
                                    // is opened. If the file grows meanwhile, the copied bytes can
                                    // outnumber this size.
                                    entry.Size = info.Length;
                                    entry.DateTime = info.LastWriteTime;

                                    // Create the entry in the zip stream.
                                    zipStream.PutNextEntry(entry);

                                    // Stream to copy into from the file being archived.
                                    byte[] copyBuffer = new byte[4096];
                                    int readCount = 0;
                                    do
                                    {
                                        readCount = srcStream.Read(copyBuffer, 0, copyBuffer.Length);
                                        if (readCount > 0)
                                            zipStream.Write(copyBuffer, 0, readCount);
                                    } while (readCount != 0);
                                }
                            }
                        }
                        catch {
                            // Don't crash if we don't have permission to read files or archive dies
                        }
                        finally {
                            // CloseEntry runs only if PutNextEntry was reached. This finishes a
                            // partly copied entry, and the next file can still be added even if
                            // reading this one failed.
                            if (entry != null)
                                zipStream.CloseEntry();
                        }
                    }
                }
            }
            catch {
                // Don't crash if we don't have permission to read files or archive dies
            }
        }

        /// <summary>
        /// Submit a prepared bug report.
        /// </summary>
        /// <returns>String containing the bug URL and status for resolution.</returns>
        public string Submit()
        {
            // Description and Project are required; the other fields are sent only when non-empty.
            // Note that ArgumentNullException is thrown for an empty string too.
            if (Description == null || Description.Length == 0)
                throw new ArgumentNullException("Description");
            if (Project == null || Project.Length == 0)
                throw new ArgumentNullException("Project");

            // Every report is posted to the single fixed endpoint in _bugReportUrl.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_bugReportUrl);

            // Prepare the request boundary
            var boundary = String.Format("----------------------------{0}", DateTime.Now.Ticks.ToString("X"));

            // Setup request options
            req.ContentType = String.Format("multipart/form-data; boundary={0}", boundary);
            req.Method = "POST";

            // Populate the basic form fields
            var fields = new Dictionary<string, string>();
            fields.Add("Description", Description);
            // Optional fields are left out entirely when null or empty, rather than sent as empty
            // values.
            if (ExtraInformation != null && ExtraInformation.Length > 0)
                fields.Add("Extra", ExtraInformation);
            if (CustomerEmail != null && CustomerEmail.Length > 0)
                fields.Add("Email", CustomerEmail);
            fields.Add("Project", Project);
            if (Area != null && Area.Length > 0)
                fields.Add("Area", Area);
            // The server receives this flag as "1" or "0".
            fields.Add("ForceNewBug", ForceNewBug ? "1" : "0");
            // GetEntryAssembly returns null when there is no managed entry point, such as when
            // hosted from unmanaged code. This line then throws before anything is sent.
            fields.Add("Version",System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString());
            fields.Add("Computer", GetOSNameAndVersion());
            fields.Add("Tags", "crash");

            // Prepare the stream to write the HTTP POST request
            using (var reqStream = req.GetRequestStream())
                using (var reqWriter = new StreamWriter(reqStream, System.Text.Encoding.ASCII))
                {
                    // Auto flush ON
                    reqWriter.AutoFlush = true;

                    // Boundry format and encoding
                    var formdataTemplate = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\";\r\n\r\n{1}\r\n";

                    // Loop through all the values in our fields dictionary
                    foreach (var form in fields)
                    {
                        // Build entries
                        var formitem = string.Format(formdataTemplate, form.Key, form.Value);

                        // Write entry to the request writer
                        reqWriter.Write(formitem);
                    }

                    // Write Attachments in a file:[] object array
                    if (filesToAttach.Count > 0)
                    {
                        // Add files
                        formdataTemplate = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"file[]\"; filename={0}\r\nContent-Type: {1}\r\nContent-Transfer-Encoding: binary\r\n\r\n";

                        if (ZipAttachements)
                        {
                            // Write the file header instead of individual file headers to the outgoing request stream
                            reqWriter.Write(string.Format(formdataTemplate, "attachments.zip", GetMimeType("attachments.zip")));

                            // Write the files to the outgoing request stream
                            CreateArchive(reqStream, filesToAttach);
                        }
                        else
                        {
                            // Loop through all the files
                            var firstFile = true;
                            foreach (var file in filesToAttach)
                            {
                                // Make sure the file exists before trying to send it.
                                if (System.IO.File.Exists(file))
                                {
                                    // Each later part starts on a new line after the previous file's bytes
                                    if (!firstFile)
                                        reqWriter.Write("\r\n");
                                    firstFile = false;

                                    var mimeType = GetMimeType(file);

                                    // Add attachment filename with an additional reference extension to fix a mime-type issue. The bug tracker removes the added .txt
                                    if (mimeType == "text/plain")
                                        reqWriter.Write(string.Format(formdataTemplate, System.IO.Path.GetFileName(file) + ".txt", mimeType));
                                    else
                                        reqWriter.Write(string.Format(formdataTemplate, System.IO.Path.GetFileName(file), mimeType));

                                    // FileShare.ReadWrite lets a log file that is still open for
                                    // writing elsewhere be read and sent.
                                    using (var fileStream = System.IO.File.Open(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                                    {
                                        // Stream to copy into from the file being copied
                                        byte[] copyBuffer = new byte[16384];
                                        int readCount = 0;
                                        do
                                        {
                                            readCount = fileStream.Read(copyBuffer, 0, copyBuffer.Length);
                                            if (readCount > 0)
                                                reqStream.Write(copyBuffer, 0, readCount);
                                        } while (readCount != 0);
                                    }
                                }
                            }
                        }
                    }

                    // Write final string
                    reqWriter.Write(string.Format("\r\n--{0}--\r\n", boundary));
                    // The request stream is closed once the closing boundary has been written, so
                    // nothing follows the final "--boundary--" marker.
                    reqStream.Close();
                }

            // Get the HTTP server response
            using (WebResponse response = req.GetResponse())
                if (response != null)
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        // The server reply is expected to wrap the message in <Success> or
                        // <Error>. An empty Success message is replaced by DefaultMsg.
                        var result = reader.ReadToEnd().Trim();
                        // ParseResult throws BugReportSubmitException for an <Error> reply and
                        // InvalidOperationException for any other reply.
                        result = ParseResult(result);
                        return result == "" ? DefaultMsg : result;
                    }

            // If we can't get a response, simply exit
            return null;
        }

        /// <summary>
        /// Populate the ExtraInformation field based on the details for an exception.
        /// </summary>
        /// <param name="ex">Exception from a crash or caught user exception for review.</param>
        /// <param name="addUserAndMachineInformation">Should we produce machine specific information before this exception.</param>
        public void SetException(System.Exception ex, bool addUserAndMachineInformation, string versionFormat)
        {
            // Ensure we have an exception
            if (ex == null)
                throw new ArgumentNullException("ex");

            // Ensure we were provided a valid version format
            if (versionFormat == null || versionFormat.Length == 0)
                throw new ArgumentNullException("versionFormat");

            // Regex for all the props we should ignore
            var exclude = new Regex("^(StackTrace|Source|TargetSite|InnerException)$", RegexOptions.IgnoreCase);

            // Set the description field based on our exception type
            Description = GetExceptionDescription(ex, versionFormat);

            // Build a detailed information block
            var sb = new StringBuilder();

            if (addUserAndMachineInformation)
            {
                sb.AppendFormat("Operating System: {0}" + System.Environment.NewLine, GetOSNameAndVersion());
                // Entry assembly name plus bitness. This throws when GetEntryAssembly is null.
                sb.AppendFormat("Process: {0}" + System.Environment.NewLine, Assembly.GetEntryAssembly().GetName().Name + (System.Environment.Is64BitProcess ? " 64-bit Application" : " 32-bit Application"));
                sb.AppendFormat("Number Of Processors: {0}", Environment.ProcessorCount);
                sb.AppendLine();
                sb.AppendFormat("Monitor Count: {0}", System.Windows.Forms.SystemInformation.MonitorCount);
                sb.AppendLine();
                // Mono's Windows Forms has no power status (NotImplementedException); the report goes without it.
                try
                {
                    sb.AppendFormat("Computer Power State: {0} - Battery Charge Status = {1}", System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus, System.Windows.Forms.SystemInformation.PowerStatus.BatteryChargeStatus);
                    sb.AppendLine();
                }
                catch (NotImplementedException)
                {
                }
                sb.AppendFormat("Main Monitor Size: {0}", System.Windows.Forms.SystemInformation.PrimaryMonitorSize);
                sb.AppendLine();

                // Bytes are converted to megabytes, rounded to two places. For example, 52428800
                // bytes gives 50 MB.
                var mem = Math.Round((double)Environment.WorkingSet / 1024 / 1024, 2);
                sb.AppendFormat("Total Memory Working Set: {0} MB", mem);
                sb.AppendLine();

                // Get process execution information
                var proc = System.Diagnostics.Process.GetCurrentProcess();
                var rtmem = proc.VirtualMemorySize64;
                var threads = proc.Threads.Count;
                var runtime = DateTime.Now - proc.StartTime;

                mem = Math.Round((double)rtmem / 1024 / 1024, 2);
                sb.AppendFormat("Total Virtual Memory: {0} MB", mem);
                sb.AppendLine();
                // Utilisation is CPU time divided by wall time since the process started. For
                // example, 1500 ms of CPU over 6000 ms of run time gives 0.25, shown as 25 %. On
                // multi-core machines the value can exceed 100.
                sb.AppendFormat("Process Run Time: {0} ({1} % processor utilization)", runtime, 100.0 * Math.Round(proc.TotalProcessorTime.TotalMilliseconds / runtime.TotalMilliseconds, 4));
                sb.AppendLine();

                // Passing false means no collection is forced, so the figure includes garbage that
                // is not yet collected.
                mem = Math.Round((double)GC.GetTotalMemory(false) / 1024 / 1024, 2);

                sb.AppendFormat("Managed Memory Allocated: {0} MB", mem);
                sb.AppendLine();
                sb.AppendFormat("{0} threads and {1} handles in memory at the time of exception.", threads, proc.HandleCount);
                sb.AppendLine();
                sb.AppendFormat("Current UI Culture: {0}", CultureInfo.CurrentUICulture.EnglishName);
                sb.AppendLine();
                sb.Append(Environment.NewLine);
            }

            // Each inner exception is indented four more spaces than its outer one. The outer
            // exception has no prefix, its first inner one gets "    ", and the next gets "
            // ".
            var prefix = "";
            sb.Append(ex.GetType().ToString());
            sb.AppendLine("  (@ " + DateTime.Now.ToString() + ")");
            while (ex != null)
            {
                // Iterate over available properties and include those we want
                var hasData = false;
                // Properties are read by reflection from the runtime type, so fields added by
                // derived exceptions, such as ErrorCode or FileName, show up in the report. Stack
                // trace, source, target site and inner exception are excluded here because they
                // are written separately.
                foreach (var p in ex.GetType().GetProperties())
                {
                    if (exclude.Match(p.Name).Success)
                        continue;

                    // Extract the value from the actual exception note as we want the derived type
                    var v = p.GetValue(ex, new object[] { });

                    // Skip null properties
                    if (v == null)
                        continue;

                    // Check if we have an integer or a "string" type
                    if (IsInteger(v))
                        sb.AppendFormat("{0}  {1}: {2} (0x{2:X})" + System.Environment.NewLine, prefix, p.Name, v);
                    else if (v is string)
                        sb.AppendFormat("{0}  {1}: {2}" + System.Environment.NewLine, prefix, p.Name, v);

                    // When we have no string type then we check for ienumerable types.
                    else if (v is IEnumerable)
                    {
                        var iany = false;
                        // Collection items are printed one per line. The property name appears
                        // only on the first line; later lines are padded with spaces of the same
                        // width so the values line up.
                        foreach (var x in (v as IEnumerable))
                        {
                            if (IsInteger(x))
                                sb.AppendFormat("{0}  {1}: {2} (0x{2:X})" + System.Environment.NewLine, prefix, iany ? new string(' ', p.Name.Length) : p.Name, x);
                            else
                                sb.AppendFormat("{0}  {1}: {2}" + System.Environment.NewLine, prefix, iany ? new string(' ', p.Name.Length) : p.Name, x);
                            iany = true;
                        }

                        // An empty collection is still listed, with "<empty>", so its presence is
                        // visible in the report.
                        if (!iany)
                            sb.AppendFormat("{0}  {1}: {2}" + System.Environment.NewLine, prefix, p.Name, "<empty>");
                    }
                    else
                        sb.AppendFormat("{0}  {1}: {2}" + System.Environment.NewLine, prefix, p.Name, v);

                    // hasData is true only if at least one property was printed. When none were,
                    // the "Inner:" header is left out and only the indented block follows.
                    hasData = true;
                }

                sb.AppendLine();

                sb.Append(prefix);
                sb.AppendLine("  Stacktrace");
                if (ex.StackTrace != null)
                    foreach (var line in ex.StackTrace.Split(new char[] { '\n', '\r' }))
                    {
                        if (line == null || line.Length == 0)
                            continue;

                        sb.AppendFormat("{0}   {1}{2}", prefix, line.Trim(), System.Environment.NewLine);
                    }
                else
                    sb.Append("  --- NO STACK TRACE AVAILABLE --- ");

                sb.AppendLine();

                // Increment the inner stack if appropriate
                if (ex.InnerException != null)
                {
                    if (hasData)
                    {
                        sb.Append(prefix);
                        sb.AppendLine("Inner: " + ex.InnerException.GetType());
                    }

                    prefix += "    ";
                }

                // Move down in the innerException chain
                ex = ex.InnerException;
            }

            // New exception text is added after any existing ExtraInformation rather than
            // replacing it, with one blank line between the two.
            if (ExtraInformation == null || ExtraInformation.Length == 0)
                ExtraInformation = sb.ToString();
            else
                ExtraInformation = ExtraInformation + Environment.NewLine + sb.ToString();
        }

        /// <summary>
        /// Includes details on loaded assemblies in the ExtraInformation
        /// </summary>
        public void AppendAssemblyList()
        {
            var sb = new StringBuilder();
            // Null is turned into "" so the later "+=" works. A newline separator is added only
            // when there is existing text to separate from.
            if (ExtraInformation == null)
                ExtraInformation = "";
            else if (ExtraInformation.Length > 0)
                sb.Append(Environment.NewLine);

            sb.AppendLine("Assemblies");
            foreach (var ai in System.AppDomain.CurrentDomain.GetAssemblies())
                sb.AppendFormat("   {0}, {1} (Built: {2}){3}", ai.GetName().Name, ai.GetName().Version.ToString(), RetrieveLinkerTimestamp(ai),Environment.NewLine);

            ExtraInformation += sb.ToString();
        }

        /// <summary>
        /// Includes the recorded application runtime information in the ExtraInformation
        /// </summary>
        public void AppendRuntimeInfo()
        {
            var sb = new StringBuilder();
            // Same separator rule as AppendAssemblyList: existing text gets a newline before this
            // block, and null starts from "".
            if (ExtraInformation == null)
                ExtraInformation = "";
            else if (ExtraInformation.Length > 0)
                sb.Append(Environment.NewLine);

            sb.AppendLine(" *** [Application Runtime Information] *****************************************************");
            var found = false;
            foreach(var pair in RuntimeInfo.Instance.GetInfoPairs()) {
                sb.AppendFormat("   {0}: {1}{2}", pair.Key, pair.Value,Environment.NewLine);
                found = true;
            }
            // An explicit placeholder is written when nothing is recorded, so an empty section is
            // not mistaken for a truncated one.
            if (!found)
                sb.AppendLine("   [no runtime information recorded]");

            sb.AppendLine(" *** [End of Application Runtime Information] **********************************************");
            ExtraInformation += sb.ToString();
        }

        /// <summary>
        /// Add a logfile to the bug report to be attached on submit
        /// </summary>
        /// <param name="filePath"></param>
        public void AttachFile(string filePath)
        {
            // Duplicate paths are ignored with an ordinal, case-sensitive comparison. So
            // "C:\a.log" and "c:\A.LOG" are both kept and the file is sent twice.
            if (!filesToAttach.Contains(filePath))
                filesToAttach.Add(filePath);
        }

        /// <summary>
        /// Add multiple logfiles to the bug report to be attached on submit
        /// </summary>
        /// <param name="fileNames"></param>
        public void AttachFiles(IEnumerable<string> fileNames)
        {
            foreach (var file in fileNames)
                AttachFile(file);
        }

        /// <summary>
        /// Create a new bug report and have it submitted
        /// </summary>
        /// <param name="project">Project identifier on the bug tracker, never translated.</param>
        /// <param name="email">User email address for follow-up</param>
        /// <param name="defaultMsg">Optional default message to print (in place of bug id) on success if blank</param>
        /// <param name="description">Short description for the bug report</param>
        /// <param name="extraInformation">Extra information on the problem typically the machine and stacktrace backtrace</param>
        /// <returns>Server response message on success</returns>
        public static string Submit(string project, string area, string email, bool forceNewBug, string defaultMsg, string description, string extraInformation)
        {
            // Ensure a valid project was given
            if (project == null || project.Length == 0)
                throw new ArgumentNullException("project");

            if (description == null || description.Length == 0)
                throw new ArgumentNullException("description");

            // Populate the bug report object
            var rpt = new BugReport(project, area);
            rpt.Description = description;
            // Null inputs become "" so that Submit's emptiness checks leave those optional fields
            // out instead of failing.
            rpt.CustomerEmail = (email == null ? "" : email);
            rpt.ForceNewBug = forceNewBug;
            rpt.ExtraInformation = (extraInformation == null ? "" : extraInformation);
            rpt.DefaultMsg = (defaultMsg == null ? "" : defaultMsg);

            // Submit a bug
            return rpt.Submit();
        }

        /// <summary>
        /// Create a new bug report and have it submitted
        /// </summary>
        /// <param name="project">Project identifier on the bug tracker, never translated.</param>
        /// <param name="email">User email address for follow-up</param>
        /// <param name="defaultMsg">Optional default message to print (in place of bug id) on success if blank</param>
        /// <param name="ex">Exception of the crash or internal forced report</param>
        /// <param name="addUserAndMachineInformation">Should we always add the current processor utilization, memory, etc to this</param>
        /// <param name="versionFormat">Optional major minor build number format for the exception, "{0}" is the default</param>
        /// <param name="appendAssemblyList">Should we include the list of loaded assemblies on the bug</param>
        /// <returns>Server response message on success</returns>
        public static string Submit(string project, string area, string email, bool forceNewBug, string defaultMsg, Exception ex, bool addUserAndMachineInformation, string versionFormat, bool appendAssemblyList)
        {
            // Ensure a valid project was given
            if (project == null || project.Length == 0)
                throw new ArgumentNullException("project");

            if (ex == null)
                throw new ArgumentNullException("ex");

            // Apply a default version format with the major version number
            if (versionFormat == null)
                versionFormat = "{0}";

            // Populate the bug report object
            var rpt = new BugReport(project, area);
            // The exception sets both Description and ExtraInformation. The assembly list, when
            // requested, is then appended after the exception text.
            rpt.SetException(ex, addUserAndMachineInformation, versionFormat);

            // Record the full list of assembly info
            if (appendAssemblyList)
                rpt.AppendAssemblyList();

            rpt.CustomerEmail = (email == null ? string.Empty : email);
            rpt.ForceNewBug = forceNewBug;
            rpt.DefaultMsg = (defaultMsg == null ? "" : defaultMsg);

            // Submit a bug
            return rpt.Submit();
        }

        /// <summary>
        /// Returns the text inside the first &lt;Success&gt;...&lt;/Success&gt;. An
        /// &lt;Error&gt;...&lt;/Error&gt; reply becomes a BugReportSubmitException that carries the
        /// server's message. "." does not match newlines here, so a message broken across lines is
        /// not captured.
        /// </summary>
        private string ParseResult(string result)
        {
            // The greedy ".*" runs to the last closing tag on the line. For example,
            // "<Success>a</Success><Success>b</Success>" yields "a</Success><Success>b".
            var m = System.Text.RegularExpressions.Regex.Match(result, @"<Success>(?<message>.*)</Success>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (m.Success)
                return m.Groups["message"].Value;

            m = System.Text.RegularExpressions.Regex.Match(result, @"<Error>(?<message>.*)</Error>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (m.Success)
                throw new BugReportSubmitException(m.Groups["message"].Value);

            throw new InvalidOperationException("Unable to process result for bug submission");
        }

        /// <summary>
        /// Create a short description for storage in a database for a set of exceptions
        /// </summary>
        public static string GetExceptionDescription(Exception ex, string versionFormat)
        {
            if (ex == null)
                throw new ArgumentNullException("ex");

            if (versionFormat == null || versionFormat.Length == 0)
                throw new ArgumentNullException("versionFormat");

            // Build our description
            var sb = new StringBuilder();
            sb.Append(ex.GetType().Name);
            // Only properties named exactly ErrorCode or HResult, in any letter case, are added to
            // the short description.
            var errorCodeRegex = new Regex(@"^(ErrorCode|HResult)$", RegexOptions.IgnoreCase);

            // Attempt to extract the ErrorCode property from the exception
            foreach (var prop in ex.GetType().GetProperties())
            {
                // Apply an exception name filter
                if (!errorCodeRegex.Match(prop.Name).Success)
                    continue;

                // Attempt to retrieve a value from the exception object
                if (!prop.CanRead)
                    continue;

                // Skip indexed properties
                if (prop.GetIndexParameters().Length != 0)
                    continue;

                // Retrieve the actual value
                var val = prop.GetValue(ex, new object[] { });
                if (val == null)
                    continue;

                // Use the string value for this
                var tagVal = val.ToString();

                // Skip values that only print their type name
                if (tagVal == val.GetType().FullName)
                    continue;

                sb.AppendFormat(" {0}={1}", prop.Name, tagVal);
            }

            // Record the debug context of the exception
            var inMethodRegex = new Regex(@"at\s+.+\.(?<methodname>[^)]+)\(.*\)\s+in\s+.+\\(?<filename>[^:\\]+):line\s+(?<linenumber>[0-9]+)", RegexOptions.IgnoreCase);
            var fallbackMethodRegex = new Regex(@"at\s+(?<methodname>[^(]+)\(.*\)", RegexOptions.IgnoreCase);
            var added = false;

            if (ex.StackTrace != null)
                // Loop through the stack trace for this exception
                foreach (string sline in ex.StackTrace.Split(new char[] { '\n', '\r' }))
                {
                    var m = inMethodRegex.Match(sline);
                    if (m.Success)
                    {
                        sb.AppendFormat(" ({0}:{1}:{2})", m.Groups["filename"].Value, m.Groups["methodname"].Value, m.Groups["linenumber"].Value);
                        added = true;
                        break;
                    }
                }

            // Check for an alternate match in the stacktrace
            if (!added)
            {
                // Loop through the stack trace for this exception
                if (ex.StackTrace != null)
                    foreach (string sline in ex.StackTrace.Split(new char[] { '\n', '\r' }))
                    {
                        // Look for methodname followed by parenthesis but not System.
                        var m = fallbackMethodRegex.Match(sline);
                        // The comparison uses ToUpper, so the "System." check ignores letter case.
                        if (m.Success && !m.Groups["methodname"].Value.ToUpper().StartsWith("SYSTEM."))
                        {
                            sb.AppendFormat(" ({0})", m.Groups["methodname"].Value);
                            added = true;
                            break;
                        }
                    }
            }

            // Attempt to append executable version information on the error report
            var asm = Assembly.GetEntryAssembly();
            if (asm != null)
            {
                var name = asm.GetName();
                if (name != null && name.Version != null)
                {
                    var version = string.Format(versionFormat, name.Version.Major, name.Version.Minor, name.Version.Build, name.Version.Revision);
                    sb.AppendFormat(" V{0}", version);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Only the eight built-in integer types count. Enums, chars and floating-point values are
        /// printed as plain values, without hex.
        /// </summary>
        private bool IsInteger(object x)
        {
            if (x is short || x is ushort)
                return true;
            if (x is int || x is uint)
                return true;
            if (x is long || x is ulong)
                return true;
            if (x is byte || x is sbyte)
                return true;
            return false;
        }

        /// <summary>
        /// Reads the linker time stamp from the first 2048 bytes of the assembly's file. On any
        /// read failure it returns DateTime.MinValue. Assemblies without a file location, such as
        /// dynamic ones, take that failure path.
        /// </summary>
        private DateTime RetrieveLinkerTimestamp(Assembly asm)
        {
            const int c_PeHeaderOffset = 60;
            const int c_LinkerTimestampOffset = 8;

            byte[] b = new byte[2048];
            Stream s = null;

            try
            {
                string filePath = asm.Location;
                s = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                s.Read(b, 0, 2048);
            }
            catch
            {
                b = null;
            }
            finally
            {
                if (s != null)
                    s.Close();
            }

            if (b != null)
            {
                // The value at byte 60 is used as the offset of the PE header, and the time stamp
                // is read 8 bytes after it. Both reads assume the header lies within the 2048
                // bytes that were read.
                int i = BitConverter.ToInt32(b, c_PeHeaderOffset);
                int secondsSince1970 = BitConverter.ToInt32(b, i + c_LinkerTimestampOffset);
                DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // The stamp counts seconds since 1970-01-01 UTC, so the result is a UTC time.
                dt = dt.AddSeconds(secondsSince1970);
                return dt;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Gets the OS name and version.
        /// </summary>
        /// <returns></returns>
        public static string GetOSNameAndVersion()
        {
            // Basic OS version used when the WMI query fails
            string sVer = Environment.OSVersion.ToString();

            try
            {
                // Run the query for the windows operating system
                ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");

                // Retrieve the first list entry from the query
                ManagementObject obj = s.Get().Cast<ManagementObject>().First();

                // Fetch the caption, version and service packs as available
                sVer = ((string)obj["Caption"]).Trim();
                var sp = obj["ServicePackMajorVersion"].ToString();
                var spMinor = obj["ServicePackMinorVersion"].ToString();
                var version = obj["Version"].ToString();

                // Add service pack to the display string
                if (sp != "" && sp != "0" || spMinor != "" && spMinor != "0")
                {
                    sVer = sVer + " SP " + sp;
                    if (spMinor != "" && spMinor != "0")
                        sVer = sVer + "." + spMinor;
                }

                // Inform user if OS is 64 bit. 
                if (Environment.Is64BitOperatingSystem)
                    sVer += " x64";
                else
                    sVer += " x86";

                // Add operating system version
                sVer = sVer + " (" + version + ")";
            }
            catch
            {
                // Return base OS name when unable to find a more advanced name
            }

            // Remove Microsoft prepended on to OS
            if (sVer.StartsWith("Microsoft"))
                sVer = sVer.Substring("Microsoft".Length + 1);

            return sVer;
        }

        /// <summary>
        /// Gets or sets the description for the bug report.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets extra info on this bug that should be recorded like crash dumps or stack traces.
        /// </summary>
        public string ExtraInformation { get; set; }

        /// <summary>
        /// Gets or sets the project name. The project name must be submitted only as the internal project name and cannot have any spaces or capitalization.
        /// </summary>
        public string Project { get; set; }

        /// <summary>
        /// Gets or sets the module area for sub-projects. This is used to append someting like " - Admin" after the project name to seperate a large project into sub-modules.
        /// </summary>
        public string Area { get; set; }

        /// <summary>
        /// Gets or sets the customer email for tracking this bug report in the future.
        /// </summary>
        public string CustomerEmail { get; set; }

        /// <summary>
        /// Gets or sets whether the server should try to find a similar bug report or force submitting a new bug.
        /// </summary>
        public bool ForceNewBug { get; set; }

        /// <summary>
        /// Gets or sets the message to display when we submit the bug and it should supress the typical "Thank you for submitting bug #" message.
        /// </summary>
        public string DefaultMsg { get; set; }

        /// <summary>
        /// Gets or sets whether attachments should be zipped up before being sent.
        /// </summary>
        public bool ZipAttachements { get; set; }

        private static readonly Uri _bugReportUrl = new Uri("https://api.bugtracker.example/1.0/reportbugz");

        private List<string> filesToAttach = new List<string>();
    }
}
