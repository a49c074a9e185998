using System;
using System.Linq;

using System.Management;
using System.Text.RegularExpressions;

namespace PeldaZo.AutoTraq.Registration
{
	public static class Helper
	{
		#region Encode/Decode

       /// <summary>
       /// Maps each character found in Code to a Den character, shifted by a seed-derived key plus
       /// twice its 1-based position, so the same character encodes differently at each position.
       /// Decode reverses this only when given the same SEED and the same two tables.
       /// </summary>
       static public string Encode(string textIn, string SEED)
       {
          // Den and Code must both stay 33 characters long, matching the modulus, and must match
          // the tables in Decode.
          string Den = "YMUKWS4D5E7P6BXZFN23TRJQV1AG89CHL";
          string Code = "0123456789ABCDEFGHJKLMNPQRSTVWXYZ";
          string NUMcode = string.Empty;
          int NUMkey = 0;

          SEED = SEED.ToUpper();
          textIn = textIn.ToUpper();
          for (int i = 0; i < SEED.Length; i++)
          {
             // Example: SEED "AB" gives 65 + 66 = 131, 131 % 33 = 32, plus 1 makes NUMkey 33. The
             // key always falls in 1..33.
             NUMkey = NUMkey + (int)SEED[i];
          }
          NUMkey = (NUMkey % 33) + 1;

          for (int h = 0; h < textIn.Length; h++)
          {
             for (int j = 0; j < 33; j++)
             {
                // Characters not in Code are dropped from the output, but h still advances, so
                // later characters keep the shift for their original position.
                if (textIn[h] == Code[j])
                {
                   // Example with NUMkey 33: '0' (j = 0) at h = 0 gives (0 + 33 + 2) % 33 = 2,
                   // which is Den[2].
                   NUMcode = NUMcode + Den[(int)((j + NUMkey + (2 * (h + 1))) % 33)];
                   break;
                }
             }
          }
          return NUMcode;
       }
       //================================
       static public string Decode(string TextIn, string SEED)
       {
          string NUMcode = string.Empty;
          string Den = "YMUKWS4D5E7P6BXZFN23TRJQV1AG89CHL";
          string Code = "0123456789ABCDEFGHJKLMNPQRSTVWXYZ";
          int NUMkey = 0;

          TextIn = TextIn.ToUpper();
          SEED = SEED.ToUpper();
          for (int i = 0; i < SEED.Length; i++)
          {
             NUMkey = NUMkey + (int)SEED[i];
          }
          NUMkey = (NUMkey % 33) + 1;
          for (int h = 0; h < TextIn.Length; h++)
          {
             for (int j = 0; j < 33; j++)
             {
                // Characters not in Den are dropped from the output.
                if (TextIn[h] == Den[j])
                {
                   // 3300 is a multiple of 33, so it does not change the result mod 33. It keeps
                   // the dividend positive because C# % takes the sign of the dividend. Example:
                   // Den[2] at h = 0 with NUMkey 33 gives (3300 + 2 - 33 - 2) % 33 = 0, which is
                   // Code[0].
                   NUMcode = NUMcode + Code[(int)((3300 + j - NUMkey - (2 * (h + 1))) % 33)];
                   break;
                }
             }
          }
          return NUMcode;
       }

		#endregion //Encode/Decode


      #region Hex conversion

        /// <summary>
        /// Converts a hex string (optionally starting with 0x) to a byte array
        /// </summary>
        /// <param name="hex">input hex string</param>
        /// <returns></returns>
		 public static byte[] HexToByteArray(string hex)
        {
            // Only a lowercase "0x" prefix is skipped. Any character that is not a hex digit makes
            // Convert.ToByte throw.
            int startPosition = hex.StartsWith("0x") ? 2 : 0;

            // The prefix has even length, so checking the full length gives the same parity as
            // checking the digits alone. Both "" and "0x" yield an empty array.
            if (hex.Length % 2 != 0)
                throw new ArgumentException("Argument is not a hex number", "hex");

            byte[] result = new byte[(hex.Length - startPosition) / 2];

            for (int i = startPosition; i < hex.Length; i += 2)
            {
                result[(i - startPosition) / 2] = (byte)((Convert.ToByte(hex[i].ToString(), 16) * 16) + Convert.ToByte(hex[i + 1].ToString(), 16));
            }

            return result;
        }

        /// <summary>
        /// Converts a byte array to a hex string (starting with 0x) 
        /// </summary>
        /// <param name="bytes">input byte array</param>
        /// <returns></returns>
		 public static string BytesToHex(byte[] bytes)
        {
            string resultHex = "0x";
            for (int i = 0; i < bytes.Length; i++)
	        {
                // Two uppercase digits per byte. An empty array gives "0x".
                resultHex += String.Format("{0:X2}", bytes[i]);
            }
            return resultHex;
        }

      #endregion Hex conversion

        /// <summary>
        /// Formats a registration number in the form "XXXX-XXXX-XXXX-XXXX-XXXX" by removing all dashes and placing
        /// dashes after each group of 4 characters.
        /// </summary>
        /// <param name="regNumber">The registration number</param>
        /// <returns>The registration number with the dashes inserted</returns>
         public static string FormatRegistrationNumber(string regNumber)
        {
            if (regNumber == null)
                return null;

            // Existing dashes are stripped first, so they never count toward the groups of 4.
            regNumber = RemoveNonAlphanumeric(regNumber);

            string ret = string.Empty;
            int idx = 0;
            while (idx < regNumber.Length)
            {
                ret += regNumber.Substring(idx, Math.Min(4, regNumber.Length - idx));
                idx += 4;
                // The last group may be shorter. For example, "ABCDEFGHIJ" becomes "ABCD-EFGH-IJ",
                // and empty input returns empty.
                if (idx < regNumber.Length)
                    ret += "-";
            }
            return ret;
        }

        /// <summary>
        /// Removes all non-alphanumeric characters from the provided string
        /// </summary>
        /// <param name="value">The input string</param>
        /// <returns>If the input string is null, null.  Otherwise, the input string containing only alphanumeric characters</returns>
         public static string RemoveNonAlphanumeric(string value)
        {
            if (value == null)
                return null;
            Regex onlyAlphanumeric = new Regex("[^a-zA-Z0-9]*", RegexOptions.Compiled);
            return onlyAlphanumeric.Replace(value, "");
        }

        /// <summary>
        /// Removes all non-digits from the input string
        /// </summary>
        /// <param name="value">The input string</param>
        /// <returns>If the input string is null, null.  Otherwise, the input string containing only digits</returns>
		 public static string GetDigits(string value)
        {
            if (value == null)
                return null;
            Regex onlyDigits = new Regex("[^0-9]*", RegexOptions.Compiled);
            return onlyDigits.Replace(value, "");
        }

        /// <summary>
        /// Formats a phone number as (XXX) XXX-XXXX for all numbers with 10 digits
        /// or +1 (XXX) XXX-XXXX for 11-digit numbers with a leading 1.  Shorter numbers
        /// get a dash before the last 4 digits, longer ones a space before the last
        /// 10 digits.  Extensions are included in the output if allowExten is true.
        /// </summary>
        /// <param name="phoneNumber">The input phone number</param>
        /// <param name="allowExten">True to allow extensions, false otherwise</param>
        /// <returns>The formatted phone number</returns>
		 public static string FormatPhoneNumber(string phoneNumber, bool allowExten = true)
        {
            string exten = "";
            // Lowercasing makes both 'x' and 'X' start an extension. A null phoneNumber throws
            // here.
            phoneNumber = phoneNumber.ToLower();
            if (phoneNumber.Contains("x"))
            {
                // The extension starts at the first 'x' and keeps the 'x' itself, e.g. "x123".
                exten = phoneNumber.Substring(phoneNumber.IndexOf("x"));
                if (exten.Length == 1) //X is only character.  Ignore it.
                    exten = "";
                phoneNumber = phoneNumber.Substring(0, phoneNumber.IndexOf("x"));
            }
            char[] array = new char[phoneNumber.Length + 1];
            int num = 0;
            foreach (char ch in phoneNumber.ToCharArray())
            {
                // '+' is kept and counts toward the length checks below, so "+15551234567" has 12
                // characters.
                if (Char.IsDigit(ch) || ch == '+')
                {
                    array[num++] = ch;
                }
            }
            array[num] = '\0';
            // num excludes the terminator, so '\0' never reaches text.
            string text = new string(array, 0, num);
            if (text.Length == 10)
            {
                text = "(" + text.Substring(text.Length - 10, 3)
                    + ") " + text.Substring(text.Length - 7, 3) + "-"
                    + text.Substring(text.Length - 4, 4);
            }
            else if (text.Length < 10 && text.Length > 7)
            {
                // For 8 or 9 characters, "12345678" becomes "1 234-5678".
                text = text.Substring(0, text.Length - 7) + " "
                    + text.Substring(text.Length - 7, 3) + "-"
                    + text.Substring(text.Length - 4, 4);
            }
            else if (text.Length < 10 && text.Length > 4)
            {
                text = text.Substring(0, text.Length - 4) + "-"
                    + text.Substring(text.Length - 4, 4);
            }
            else if (text.Length > 10)
            {
                // With any other prefix, "441234567890" becomes "44 123 456-7890". Four or fewer
                // characters are left unchanged.
                if (text.Length == 11 && text.StartsWith("1"))
                    text = "+1 (" + text.Substring(text.Length - 10, 3)
                        + ") " + text.Substring(text.Length - 7, 3) + "-"
                        + text.Substring(text.Length - 4, 4);
                else if (text.Length == 12 && text.StartsWith("+1"))
                    text = "+1 (" + text.Substring(text.Length - 10, 3)
                        + ") " + text.Substring(text.Length - 7, 3) + "-"
                        + text.Substring(text.Length - 4, 4);
                else
                    text = text.Substring(0, text.Length - 10) + " "
                        + text.Substring(text.Length - 10, 3) + " "
                        + text.Substring(text.Length - 7, 3) + "-"
                        + text.Substring(text.Length - 4, 4);
            }
            
            if (exten != "")
            {
                if (allowExten)
                    text = text + " " + exten;
            }
            return text;
        }

        /// <summary>
        /// Gets the OS name, including the service pack, as well as the version.
        /// Example: "Windows 7 Professional SP 1 x64 (6.1.7601)"
        /// </summary>
        /// <returns></returns>
		 public static string GetOSNameAndVersion()
         {
             // This is the fallback if the WMI query throws. If a later step throws, name keeps
             // whatever was built so far.
             string name = Environment.OSVersion.ToString();
             try
             {
                 var name1 = (from x in new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem").Get().Cast<ManagementObject>()
                              select new
                              {
                                  Caption = (string)x["Caption"],
                                  ServicePackMajorVersion = x["ServicePackMajorVersion"],
                                  ServicePackMinorVersion = x["ServicePackMinorVersion"],
                                  Version = x["Version"]
                              }).First();
                 name = name1.Caption.Trim();

                 string sp = name1.ServicePackMajorVersion.ToString();
                 string sp2 = name1.ServicePackMinorVersion.ToString();
                 string number = name1.Version.ToString();
                 // The SP suffix appears when either part is non-zero. Major 1 and minor 0 give "
                 // SP 1", while major 0 and minor 2 give " SP 0.2".
                 if ((sp != "" && sp != "0") || (sp2 != "" && sp2 != "0"))
                 {
                     name += " SP " + sp;
                     if (sp2 != "" && sp2 != "0")
                     {
                         name += "." + sp2;
                     }
                 }
                 // This reports the OS bitness, not the process bitness.
                 if (Environment.Is64BitOperatingSystem)
                 {
                     name += " x64";
                 }
                 else
                 {
                    name += " x86";
                 }
                 name += " (" + number + ")";
             } catch{}
             if (name.StartsWith("Microsoft"))
             {
                 // The extra 1 also removes the space after "Microsoft".
                 name = name.Substring("Microsoft".Length + 1);
             }
             return name;
         }
	}
}
