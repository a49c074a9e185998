namespace PeldaZo.AutoTraq.DBO
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Print Settings User data object, contains all of the user's print settings
    /// that would be applicable to the supplied Crystal report.
    /// </summary>
    public class ReportPrintSettings
    {
        /// <summary>List of Fields</summary>        
        private List<string> _fields = null;
        
        /// <summary>
        /// Support constructor, returns an empty instance.
        /// </summary>
        /// <param name="reportName">The report name that the settings apply to</param>
        public ReportPrintSettings( string reportName )
        {
            // The field list always starts empty and is never null, so the field methods need no
            // null check.
            this.ReportName = reportName;
            this._fields = new List<string>();
        }

        /// <summary>Specified printer name.</summary>
        public String PrinterName { get; set; }

        /// <summary>
        /// The name of the report that the setting applies to
        /// </summary>
        public String ReportName { get; private set; }

        /// <summary>Specified Paper size</summary>
        public String PaperSize { get; set; }

        /// <summary>Specified orientation</summary>
        public bool? IsLandscape { get; set; }

        /// <summary>Specified left margin</summary>
        public int? MarginLeft { get; set; }

        /// <summary>Specified top margin</summary>
        public int? MarginTop { get; set; }

        /// <summary>Specified right margin</summary>
        public int? MarginRight { get; set; }

        /// <summary>Specified bottom margin</summary>
        public int? MarginBottom { get; set; }

        /// <summary>When printing a color impression, or a black and white print?</summary>
        public bool? UseColor { get; set; }

        /// <summary>
        /// MANY values can be assigned to Quality, and the Access to the Quality Setting value
        /// allows them to assign any value they wish. We don't know if this is truly necessary
        /// at this point. If this value is not assigned/non-null, don't try to set it.
        /// This parameter is specific to AutoTraq, and is unique to the Report Print Settings.
        /// </summary>
        public String Quality { get; set; }

        /// <summary>
        /// Many values can be assigned to the Paper Source, and the Paper Source needs to be
        /// checked against the installed printer's capabilities before setting. If this parameter
        /// is not null/unassigned, then don't try to replace it, just leave it alone.
        /// 
        /// NOTE: NORMALLY, WE WANT TO ALTER THE BIN - HOWEVER, DELL SPECIFIC BINS CANNOT BE ALTERED
        /// WHATSOEVER.
        /// </summary>
        public String PaperSource { get; set; }

        /// <summary>
        /// Simple parameter. If left unassigned, don't try to set it. Otherwise check printer/printer
        /// driver capabilities.
        /// </summary>
        /// <remarks>
        /// Values (from PrintDefines.h)
        /// DMDUP_SIMPLEX"=1;DMDUP_VERTICAL"=2;DMDUP_HORIZONTAL"=3
        /// </remarks>
        public String Duplex { get; set; }

        /// <summary>Gets all ordered and saved fields in this collection.</summary>
        public ICollection<String> Fields { get { return this._fields; } }

        /// <summary>Clears all the fields</summary>
        public void ClearFields()
        {
            // Fields keep their insertion order, which is the order in which they are saved.
            this._fields.Clear();
        }

        /// <summary>adds a field to the collection</summary>
        /// <param name="field">The name of the field</param>
        public void AddFiled( String field )
        {
            // Duplicates are allowed; the same field name can be added more than once.
            this._fields.Add( field );
        }

        /// <summary>Removes a field from the collection</summary>
        /// <param name="field">The name of the field</param>
        public void RemoveField( String field )
        {
            // Only the first occurrence of a duplicated field is removed.
            this._fields.Remove( field );
        }

        /// <summary>Queries for the existance of a filed within the list of fields</summary>
        /// <param name="field">The name of the field to query for</param>
        public bool HasField( String field )
        {
            return this._fields.Contains( field );
        }

        /// <summary>Fills the list with the supplied set of fields.</summary>
        /// <param name="fields">The fields to use</param>
        public void SetFileds( IEnumerable<string> fields )
        {
            // The list is cleared before the new fields are added, so a null argument throws after
            // the old fields are already gone.
            this._fields.Clear();
            this._fields.AddRange( fields );
        }
    }
}
