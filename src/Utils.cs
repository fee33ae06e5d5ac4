using LoggingConfigurator;
using log4net;

using System;
using System.Globalization;
using System.Xml;

namespace GARRETRA.BI.StoredProcessService
{
    class Utils
    {
        internal static CultureInfo InvariantCulture = CultureInfo.InvariantCulture;

        /// <summary>
        /// The logger for this namespace
        /// </summary>
        public static readonly ILog Log = getLogger();

        private static ILog getLogger()
        {
            // Every class in this namespace logs through one logger named after the namespace.
            string ns = typeof(Utils).Namespace;
            ILog l = LogManager.GetLogger(ns);

            // The default logging configuration is applied once, when the static Log field is
            // first initialized.
            LoggingHelper.SetDefaultConfig();

            return l;
        }


        /// <summary>
        /// A null node and a missing attribute both return the default; an attribute that is
        /// present but empty returns the empty string.
        /// </summary>
        internal static string GetOptionalAttributeValue(XmlNode n, string attrName, string defaultValue)
        {
            if (n == null) return defaultValue;
            if (n.Attributes[attrName] != null)
            {
                return n.Attributes[attrName].Value;
            }
            else return defaultValue;
        }


        /// <summary>
        /// Takes a character string and extracts all invalid xml characters and replaces them with
        /// valid xml character strings.  This method singlehandedly keeps GARRETRA Stored Process Web
        /// services from being broken.
        /// </summary>
        internal static string QuoteXmlSpecials(string str)
        {
            // Null input and empty input both come back as the empty string, never null.
            if (str == null || str.Length == 0) return string.Empty;

            char[] chars = str.ToCharArray();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < chars.Length; i++)
            {
                // A tab is copied through as it is; every other control character from 0x00 to
                // 0x1F becomes a hex reference, so 0x0A becomes "&#x0A;".
                if (chars[i] == '\t')
                    sb.Append(chars[i]);
                else if (chars[i] >= 0x00 && chars[i] <= 0x1F)
                    sb.Append("&#x" + Convert.ToUInt32(chars[i]).ToString("X2", Utils.InvariantCulture) + ";");
                else if (chars[i] == '&')
                    sb.Append("&amp;");
                else if (chars[i] == '<')
                    sb.Append("&lt;");
                else if (chars[i] == '>')
                    sb.Append("&gt;");
                else if (chars[i] == '\'')
                    sb.Append("&apos;");
                else if (chars[i] == '\"')
                    sb.Append("&quot;");
                else sb.Append(chars[i]);
            }
            return sb.ToString();
        }


        /// <summary>
        /// Takes a character string and reverses the actions of QuoteXMLSpecials above.  
        /// i.e. it unquotes invalid XML characters where they are identifiable.  
        /// </summary>
        internal static string UnquoteXmlSpecials(string str)
        {
            // Null input and empty input both come back as the empty string.
            if (str == null || str.Length == 0) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int length = 0;
            int start = 0;
            int n = str.IndexOf("&#", start);
            if (n > -1)
            {
                while (n > -1)
                {
                    int m = str.IndexOf(";", n + 2);
                    bool isValidEscapeChar = false;
                    UInt32 ui = 0;
                    if (m > -1)
                    {
                        length = m - (n + 2);
                        // Only references with 1 to 10 characters between "&#" and ";" are parsed;
                        // longer or empty ones are copied through literally.
                        if (length > 0 && length < 11)
                        {
                            string strNum = str.Substring(n + 2, (m - (n + 2))).ToLower(Utils.InvariantCulture);
                            if (strNum.StartsWith("x"))
                            {
                                try
                                {
                                    strNum = strNum.Substring(1);
                                    // A leading "x" means hex, so "&#x0A;" gives 10; without it
                                    // the digits are decimal, so "&#10;" also gives 10.
                                    ui = Convert.ToUInt32(strNum, 16);
                                    isValidEscapeChar = true;
                                }
                                catch { }
                            }
                            else
                            {
                                try
                                {
                                    ui = Convert.ToUInt32(strNum, Utils.InvariantCulture);
                                    isValidEscapeChar = true;
                                }
                                catch { }
                            }
                        }
                    }
                    // A reference above 0xFFFF becomes a surrogate pair; one past 0x10FFFF names
                    // no character and is copied through like any other invalid reference.
                    if (isValidEscapeChar && ui <= 0x10FFFF)
                    {
                        length = n - start;
                        sb.Append(str.Substring(start, length));
                        sb.Append(ui > 0xFFFF ? char.ConvertFromUtf32((int)ui) : Convert.ToChar(ui).ToString());
                        start = m + 1;
                    }
                    else
                    {
                        // When a reference is not valid, only the "&#" is copied and scanning
                        // resumes just after it, so a later reference in the same text is still
                        // decoded.
                        length = Math.Min(str.Length, n + 2) - start;
                        sb.Append(str.Substring(start, length));
                        start = n + 2;
                    }
                    n = str.IndexOf("&#", start);
                }
                if (start < str.Length)
                {
                    length = str.Length - start;
                    sb.Append(str.Substring(start, length));
                }
            }
            else
            {
                sb.Append(str);
            }
            //and do the other stuff...
            sb.Replace("&lt;", "<");
            sb.Replace("&gt;", ">");
            sb.Replace("&apos;", "\'");
            sb.Replace("&quot;", "\"");
            sb.Replace("&amp;", "&");
            return sb.ToString();
        }

        internal enum InternalOmiFlags
        {
            OMI_DEPENDENCY_USES = 8192, //(0x2000)
            OMI_TRUSTED_CLIENT = 268435456, //(0x10000000)
        }
    }
}
