using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.AutoTraq.Logging;
using PeldaZo.AutoTraq.Properties;
using PeldaZo.DBO.Factories;
using PeldaZo.DBO.Time;

namespace PeldaZo.AutoTraq.Printing
{
    /// <summary>
    /// Manages a printing operation for the given PrintJob
    /// </summary>
    public abstract class AutoPrintJob<T>
    {
        private string _jobName;
        private Queue<PrintJobLineItem<T>> _itemsQueue;
        private ManualResetEvent _productionStopEvent;

        public int CurrentPageNumber { get; private set; }

        /// <summary>
        /// Abstract time provider used to get this users local date/time.
        /// </summary>
        internal TimeProvider TimeProvider { get; private set; }
        /// <summary>
        /// Abstract printer settings
        /// </summary>
        protected ReportPrintSettings PrintPreferences { get; set; }


        public AutoPrintJob(string jobName)
        {
            this.CurrentPageNumber = 1;
            _jobName = jobName;
            // The time provider supplies the user's local time for the document name and the page
            // headers.
            this.TimeProvider = (TimeProvider)Repository.GetFactory(typeof(TimeProvider));
            _itemsQueue = new Queue<PrintJobLineItem<T>>();
        }

        /// <summary>
        /// Adds an object to the current print job item queue.
        /// </summary>
        /// <param name="item">An item of type T to add to the printing queue.</param>
        public PrintJobLineItem<T> AddLineItem(T item)
        {
            // The line item is returned to the caller after it has been queued.
            var lli = new PrintJobLineItem<T>(item);

            lock (_itemsQueue)
            {
                _itemsQueue.Enqueue(lli);

                Log.LogMessageVerbose(5, "AutoPrintJob", "Line item queued: {0} items in the queue", _itemsQueue.Count);

                //if a print operation isn't currently running, start one
                if (_productionStopEvent == null)
                {
                    _productionStopEvent = new ManualResetEvent(false);
                    // The task can block for a long time inside Print while waiting for items, so
                    // it is created as LongRunning.
                    Task.Factory.StartNew(InternalPrintTask, null, TaskCreationOptions.LongRunning);
                }
            }

            return lli;
        }

        /// <summary>
        /// Printing Operation Task
        /// </summary>
        /// <param name="state"></param>
        void InternalPrintTask(object state)
        {
            Log.LogMessageVerbose(5, "AutoPrintJob", "Auto print job: {0} successfully started", _jobName);

            var pd = new PrintDocument();

            // Get the printer settings from the database.
            this.PrintPreferences = MockLocalDB.Instance.GetReportPrintSettings("AuditTrails");
            if (this.PrintPreferences != null)
            {
                // If it wasn't null then try to assign our settings...
                if (this.PrintPreferences.PrinterName != null)
                    pd.PrinterSettings.PrinterName = this.PrintPreferences.PrinterName;

                // Page settings are taken from the chosen printer before the stored overrides
                // below are applied, so the overrides are not overwritten afterwards.
                pd.DefaultPageSettings = pd.PrinterSettings.DefaultPageSettings;

                if (this.PrintPreferences.PaperSize != null)
                    foreach (PaperSize ps in pd.PrinterSettings.PaperSizes)
                        // Find the paper size that matches our name.
                        if (this.PrintPreferences.PaperSize == ps.PaperName)
                        {
                            pd.DefaultPageSettings.PaperSize = ps;
                            break;
                        }
                if (this.PrintPreferences.IsLandscape != null)
                    pd.DefaultPageSettings.Landscape = (bool)this.PrintPreferences.IsLandscape;

                if (this.PrintPreferences.MarginLeft != null)
                    pd.DefaultPageSettings.Margins.Left = (int)this.PrintPreferences.MarginLeft;

                if (this.PrintPreferences.MarginRight != null)
                    pd.DefaultPageSettings.Margins.Right = (int)this.PrintPreferences.MarginRight;

                if (this.PrintPreferences.MarginTop != null)
                    pd.DefaultPageSettings.Margins.Top = (int)this.PrintPreferences.MarginTop;

                if (this.PrintPreferences.MarginBottom != null)
                    pd.DefaultPageSettings.Margins.Bottom = (int)this.PrintPreferences.MarginBottom;

                if (this.PrintPreferences.UseColor != null)
                    pd.DefaultPageSettings.Color = (bool)this.PrintPreferences.UseColor;

                Duplex d;
                if (this.PrintPreferences.Duplex != null)
                {
                    if (Enum.TryParse<Duplex>(this.PrintPreferences.Duplex, out d) && Enum.IsDefined(typeof(Duplex), d))
                        pd.PrinterSettings.Duplex = d;
                }

                if (this.PrintPreferences.PaperSource != null)
                    foreach (PaperSource r in pd.PrinterSettings.PaperSources)
                        if (this.PrintPreferences.PaperSource == r.SourceName)
                        {
                            pd.DefaultPageSettings.PaperSource = r;
                            break;
                        }

                if (this.PrintPreferences.Quality != null)
                    foreach (PrinterResolution res in pd.PrinterSettings.PrinterResolutions)
                        if (this.PrintPreferences.Quality == res.ToString())
                        {
                            pd.DefaultPageSettings.PrinterResolution = res;
                            break;
                        }
            }

            Version appVersion = Assembly.GetExecutingAssembly().GetName().Version;
            pd.DocumentName = string.Format("AutoTraq {0}.{1} - {2} {3:yyyy-MM-dd HH.mm}", appVersion.Major, appVersion.Minor, _jobName, TimeProvider.GetLocalTime());

            pd.PrintPage += new PrintPageEventHandler(PrintPageHandler);

            try
            {
                pd.Print();

                Log.LogMessageVerbose(5, "AutoPrintJob", "Auto print job: {0} completed successfully", _jobName);
            }
            catch (Exception exc)
            {
                Log.LogError("AutoPrintJob", "An unexpected error prevented the printing operation from completing for the {1} job: {0}", Log.LinePrintException(exc), _jobName);
            }
            finally
            {
                lock (_itemsQueue)
                {
                    if (_productionStopEvent != null)
                    {
                        _productionStopEvent.Dispose();
                        _productionStopEvent = null;
                    }
                }
            }

        }

        /// <summary>
        /// Signals enough work has been assigned to the job and it can stop at the end of this job.
        /// </summary>
        public void StopPrinting()
        {
            lock (_itemsQueue)
            {
                if (_productionStopEvent != null)
                {
                    Log.LogMessageVerbose(5, "AutoPrintJob", "Production complete notification received for auto print job: {0}", _jobName);

                    // This lets the printing task end the document once the queue is empty. It
                    // does nothing when no task is running.
                    _productionStopEvent.Set();
                }
            }
        }

        void PrintPageHandler(object sender, PrintPageEventArgs e)
        {
            // This is where the meat of the job is in printing a single page.
            Graphics g = e.Graphics;
            if (Type.GetType("Mono.Runtime") != null)
            {
                // Mono's printer graphics place text in points whatever the page unit, and shapes
                // in the page unit: points scaled to hundredths of an inch put both where they belong.
                g.PageUnit = GraphicsUnit.Point;
                g.ScaleTransform(0.72f, 0.72f);
            }

            // The graphics origin sits at the printer's hard margin, so the margin bounds are
            // shifted by it. The result is clamped at 0 when the margin is smaller than the hard
            // margin.
            float left = Math.Max(e.MarginBounds.Left - e.PageSettings.HardMarginX, 0f);
            float top = Math.Max(e.MarginBounds.Top - e.PageSettings.HardMarginY, 0f);

            // The size is capped to the visible clip so that content is not drawn past the
            // printable area. Mono's printer graphics report an empty clip; the page stands in.
            RectangleF clip = g.VisibleClipBounds.IsEmpty ? (RectangleF)e.PageBounds : g.VisibleClipBounds;
            var width = Math.Min(e.MarginBounds.Width, clip.Width - left);
            var height = Math.Min(e.MarginBounds.Height, clip.Height - top);
            RectangleF absBounds = new RectangleF(left, top, width, height);

            e.HasMorePages = PrintItems(g, absBounds, e.PageSettings);
        }

        bool PrintItems(Graphics g, RectangleF bounds, PageSettings pageSettings)
        {
            Log.LogMessageVerbose(5, "AutoPrintJob", "Auto print job: {0} - Printing page #{1}", _jobName, this.CurrentPageNumber);

            Version appVersion = Assembly.GetExecutingAssembly().GetName().Version;
            DateTimeOffset now = TimeProvider.GetLocalTime();
            string appFormattedDate = string.Format("AutoTraq {0}.{1} {2:yyyy-MM-dd HH.mm}", appVersion.Major, appVersion.Minor, now);
            string title = GetTitle();
            SizeF bounds2;

            // The format string must contain {0}, which receives the page number.
            string footerTxt = string.Format(this.GetFooterFormatString(), this.CurrentPageNumber);

            Font redFont = new System.Drawing.Font("Verdana", 10);
            Font redFontSmaller = new System.Drawing.Font("Arial", 8);
            Font redFontTiny = new System.Drawing.Font("Arial", 6, FontStyle.Regular);
            Font printItemFont = new System.Drawing.Font("Verdana", 20, FontStyle.Bold | FontStyle.Italic);
            Brush brush = Brushes.Black;


            //Location of header
            float printYOffset = bounds.Top;
            SizeF stringSize = g.MeasureString(appFormattedDate, redFontSmaller);
            g.DrawString(appFormattedDate, redFontSmaller, brush, bounds.Left + 10f, printYOffset);
            printYOffset += stringSize.Height;

            // Titles
            var titleSize = g.MeasureString(title, printItemFont);
            g.DrawString(title, printItemFont, brush, bounds.Left + 10f, printYOffset);
            printYOffset += titleSize.Height;

            // Page number and date
            g.DrawString(string.Format("Page {0}, Generated {1}", this.CurrentPageNumber,
                DateTimeHelper.GetLocalizedShortDateString(now)), redFontSmaller, brush, bounds.Left + 10f,
                printYOffset);

            // Logo
            printYOffset = bounds.Top;
            int logoWidth = Resources.PeldaZo.Width;
            int logoHeight = Resources.PeldaZo.Height;
            // The logo is scaled to 160 wide and keeps its aspect ratio. For example, a 320x100
            // image is drawn 160x50.
            logoHeight = (int)(160 * logoHeight / (float)logoWidth);
            g.DrawImage(Resources.PeldaZo, bounds.Right - 160, printYOffset, 160, logoHeight);
            printYOffset += logoHeight + 3;

            bounds2 = g.MeasureString("Tel: (555) 010 0000 | www.company.example", redFontTiny);
            g.DrawString("Tel: (555) 010 0000 | www.company.example", redFontTiny, Brushes.Black, bounds.Right - bounds2.Width,
                printYOffset);

            // Lines
            printYOffset += bounds2.Height + 2;
            Pen pen = new Pen(brush, 2);
            g.DrawLine(pen, new PointF(bounds.Left, printYOffset), new PointF(bounds.Right, printYOffset));
            g.DrawLine(Pens.Black, new PointF(bounds.Left, printYOffset + 2.5f),
                new PointF(bounds.Right, printYOffset + 2.5f));
            printYOffset += 30;

            // table name
            printYOffset += PrintTableHeader(g, bounds, 10, printYOffset);


            // The footer height is measured before the item loop because the fit check needs it.
            bounds2 = g.MeasureString(footerTxt, redFontSmaller);
            bool done = false;

            PrintJobLineItem<T> currentItem = null;
            float lastItemHeight = 0;
            while (!done)
            {
                currentItem = null;
                lock (_itemsQueue)
                {
                    //print the item at the front, if any are available
                    if (_itemsQueue.Count > 0)
                    {
                        //compare item print height to remaining space. if it won't fit, break out
                        if (printYOffset > (bounds.Bottom - lastItemHeight - bounds2.Height))
                        {
                            done = true;
                            // This break leaves the while loop, not only the lock. With done set,
                            // the page is reported as full, so the handler asks for another page
                            // and the page number advances.
                            break;
                        }

                        currentItem = _itemsQueue.Dequeue();
                    }
                }

                if (currentItem != null)
                {
                    // PrintItem must set PrintedSize, because it is read right after the call to
                    // advance the offset.
                    PrintItem(g, bounds, 10, printYOffset, redFont, currentItem);
                    printYOffset += currentItem.PrintedSize.Height + 2;
                    lastItemHeight = currentItem.PrintedSize.Height;
                }

                if (currentItem != null)
                {
                    Log.LogMessageVerbose(5, "AutoPrintJob", "Finished printing one item");
                }
                else
                {
                    //we ran out of queue items, but we aren't done printing yet. wait for more items, or for the end event to signal
                    if (_productionStopEvent.WaitOne(1000))
                    {
                        lock (_itemsQueue)
                        {
                            //the job is done entirely if our queue is empty
                            if (_itemsQueue.Count == 0)
                            {
                                // This break leaves the loop with done still false, so this page
                                // is the last one and Print returns.
                                break;
                            }
                        }
                    }
                }

            }

            // Footer
            printYOffset = bounds.Bottom - bounds2.Height;
            g.DrawString(footerTxt, redFontSmaller, brush, bounds.Left, printYOffset);
            g.DrawLine(Pens.Black, new PointF(bounds.Left, printYOffset), new PointF(bounds.Right, printYOffset));

            if (done)
            {
                // Only a full page advances the number. The final page keeps the current number.
                this.CurrentPageNumber += 1;
            }

            //return true when the page is full and more pages must be printed
            return done;
        }

        public virtual string GetTitle()
        {
            // Override this to set the report title printed on every page.
            return "Report";
        }

        public virtual string GetFooterFormatString()
        {
            // Override this to change the footer text. Keep {0} for the page number.
            return
                "Copyright (c) Example Company LLC" +
                new string(' ', 29) +
                "PAGE {0}";
        }
        /// <summary>
        /// Returns the height used by the table header, which is added to the vertical offset
        /// before the items.
        /// </summary>
        protected abstract float PrintTableHeader(Graphics g, RectangleF bounds, int indentX, float offsetY);
        /// <summary>
        /// Draws one item at offsetY and records the space it used in item.PrintedSize.
        /// </summary>
        protected abstract void PrintItem(Graphics g, RectangleF bounds, int indentX, float offsetY, Font font, PrintJobLineItem<T> item);
    }
}
