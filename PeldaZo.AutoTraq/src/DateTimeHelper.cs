/*
 * Formats DateTimeOffset values as compact, month-name short dates for a culture. Each culture's
 * pattern is derived once, when the class is first used, from its long date pattern: month names
 * are shortened, day names and literal text are blanked, and a few culture prefixes get fixed
 * patterns. Formatted text then has punctuation and whitespace stripped from both ends and inner
 * whitespace runs collapsed. Overloads without a culture use the thread's UI culture, while the
 * numeric date and the appended time use the thread's current culture through "d" and "t".
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;

namespace PeldaZo.AutoTraq
{
    public static class DateTimeHelper
    {
        /// <summary>
        /// Matches a leading run of periods, commas, backslashes, apostrophes, whitespace or
        /// hyphens, which blanking can leave behind.
        /// </summary>
        static System.Text.RegularExpressions.Regex rxTrimDateBeginning = new System.Text.RegularExpressions.Regex(@"^[.,\\'\s-]+", System.Text.RegularExpressions.RegexOptions.Compiled);
        static System.Text.RegularExpressions.Regex rxTrimDateEnd = new System.Text.RegularExpressions.Regex(@"[.,\\'\s-]+$", System.Text.RegularExpressions.RegexOptions.Compiled);
        static System.Text.RegularExpressions.Regex rxSpc = new System.Text.RegularExpressions.Regex(@"\s+", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Built in the static initializer, so every installed culture's pattern is computed on
        /// first use of the class.
        /// </summary>
        static CultureFormatsContainer _formatsContainer = new CultureFormatsContainer();

       
        public static string GetLocalizedShortDateString(this DateTimeOffset date)
        {
            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            return GetLocalizedShortDateString(date, culture);
        }

        public static string GetLocalizedShortDateString(this DateTimeOffset date, CultureInfo culture)
        {
            // Looking up a culture name not in the map throws KeyNotFoundException from the
            // dictionary indexer.
            string retVal = date.ToString(_formatsContainer[culture.Name], culture).Trim();
            retVal = rxTrimDateEnd.Replace(rxTrimDateBeginning.Replace(retVal, ""), "");
            retVal = rxSpc.Replace(retVal, " ");
            return retVal;
        }

        public static string GetLocalizedShortDateFormat()
        {
            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            return GetLocalizedShortDateFormat(culture);
        }

        public static string GetLocalizedShortDateFormat(CultureInfo culture)
        {
            return _formatsContainer[culture.Name];
        }

        
        public static string GetLocalizedNumericDateString(this DateTimeOffset date)
        {
            // Uses the standard short date under the thread's current culture, not the UI culture
            // the other methods default to.
            return date.ToString("d");
        }


        public static string GetLocalizedShortDateTimeString(this DateTimeOffset date)
        {
            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            return GetLocalizedShortDateTimeString(date, culture);
        }


        public static string GetLocalizedShortDateTimeString(this DateTimeOffset date, CultureInfo culture)
        {
            // Same pattern and cleanup as GetLocalizedShortDateString.
            string retVal = date.ToString(_formatsContainer[culture.Name], culture).Trim();
            retVal = rxTrimDateEnd.Replace(rxTrimDateBeginning.Replace(retVal, ""), "");
            retVal = rxSpc.Replace(retVal, " ");
            // The time part uses "t" under the thread's current culture, whatever culture was
            // passed in.
            return retVal + ' ' + date.ToString("t");
        }
        
        #region Definition of CultureFormatsContainer
        private class CultureFormatsContainer
        {
            public CultureFormatsContainer()
            {
                this.Init();
            }

            private Dictionary<string, string> _patternsMap = new Dictionary<string, string>();

            private void Init()
            {
                // Matches three or more d's (day names), or a d joined to non-separator literal
                // text on either side, so a plain "d" or "dd" day number survives.
                System.Text.RegularExpressions.Regex rxDayOfWeek = new System.Text.RegularExpressions.Regex(@"ddd+|d[^dMy'\s/\\.,-]+|[^dMy'\s/\\.,-]+d", System.Text.RegularExpressions.RegexOptions.Compiled);
                // Any run of characters other than d, M, y and the separators / . , ' \ - is
                // replaced with a single space.
                System.Text.RegularExpressions.Regex rxOther = new System.Text.RegularExpressions.Regex(@"[^dMy/.,'\\-]+", System.Text.RegularExpressions.RegexOptions.Compiled);
                
                foreach (CultureInfo culture in System.Globalization.CultureInfo.GetCultures(CultureTypes.AllCultures))
                {
                    string dateFormat = culture.DateTimeFormat.LongDatePattern;
                    //dont do for Chinese and Japanese cultures
                    if (!(culture.Name.StartsWith("zh") || culture.Name.StartsWith("bo") || culture.Name.StartsWith("ii") || culture.Name.StartsWith("ja")))
                    {
                        dateFormat = dateFormat.Replace("MMMM", "MMM");
                        // For en-US, "dddd, MMMM d, yyyy" becomes " , MMM d, yyyy". The formatted
                        // result then starts with ", ", which rxTrimDateBeginning removes.
                        dateFormat = rxDayOfWeek.Replace(dateFormat, " ");
                        dateFormat = rxOther.Replace(dateFormat, " ");
                    }
                    // These overrides run after blanking and also apply to the skipped cultures;
                    // only the first matching branch is used.
                    if (culture.Name.StartsWith("sm") || culture.Name.StartsWith("se"))
                    {
                        dateFormat = "MMM d yyyy";
                    }
                    else if (culture.Name.StartsWith("uz"))
                    {
                        dateFormat = "yyyy d-MMM";
                    }
                    else if (culture.Name.StartsWith("ca"))
                    {
                        dateFormat = "d/MMM/yyyy";
                    }
                    else if (culture.Name.Equals("ko") || culture.Name.Equals("ko-KR") || culture.Name.StartsWith("mn") || culture.Name.StartsWith("ug"))
                    {
                        // "d" is the standard short-date specifier, so these cultures get their
                        // numeric short date.
                        dateFormat = "d";
                    }
                    this._patternsMap.Add(culture.Name, dateFormat);
                }
            }            

            public string this[string cultureName]
            {
                // Throws KeyNotFoundException for a name that was not among the enumerated
                // cultures.
                get { return _patternsMap[cultureName]; }
            }
        }
        #endregion
    }
}
