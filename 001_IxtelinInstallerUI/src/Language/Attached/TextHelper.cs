/*
 * Turns localized texts into display strings without any shared state. AnalyzeFormatString scans a
 * text and reports its plain parts and brace placeholders to a callback. FormatString uses that
 * scan to fill placeholders from an argument array. FormatCountString first cuts the count variant
 * out with ExtractCountText and then fills it.
 */
using System;
using System.Globalization;
using System.Text;
using Ixtelin.Installer.UI.Language.Service;

namespace Ixtelin.Installer.UI.Language.Attached
{
    /// <summary>
    /// Fills "{0}".."{9}" parameters and picks count variants. A text with count variants holds
    /// them separated by "|": "one|other", or "zero|one|other".
    /// </summary>
    public static class TextHelper
    {
        public static string ApplyTextCase(string text, TextCases textCase)
        {
            if (text == null)
            {
                return null;
            }
            // Only Upper changes the text, and it uses the current culture, so casing follows the
            // UI language; in Turkish, for instance, "i" becomes a dotted capital "İ".
            return textCase == TextCases.Upper ? text.ToUpper(CultureInfo.CurrentCulture) : text;
        }

        /// <summary>
        /// A parameter that is missing or null leaves its placeholder as written.
        /// </summary>
        public static string FormatString(string format, object[] parameters)
        {
            var builder = new StringBuilder();
            AnalyzeFormatString(format, (isParam, paramName, intParamName, partText) =>
            {
                if (!isParam)
                {
                    builder.Append(partText);
                }
                else if (intParamName >= 0 && parameters != null && intParamName < parameters.Length && parameters[intParamName] != null)
                {
                    builder.Append(parameters[intParamName]);
                }
                else
                {
                    // For example, "Hi {0} {x}" with ["Ann"] gives "Hi Ann {x}", because x is not
                    // a number and so keeps its braces.
                    builder.Append('{').Append(paramName).Append('}');
                }
            });
            return builder.ToString();
        }

        public static string FormatCountString(string format, double count, object[] parameters)
        {
            return FormatString(ExtractCountText(format, count), parameters);
        }

        public static string ExtractCountText(string text, double count)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            // Every '|' separates variants, so a text that needs a literal '|' cannot pass through
            // here unchanged.
            var variants = text.Split('|');
            switch (variants.Length)
            {
                case 1:
                    return text;
                case 2:
                    return count == 1 ? variants[0] : variants[1];
                default:
                    // Zero picks the first variant, one the second, and anything else the third,
                    // so "none|one|many" with count 5 gives "many". Variants past the third are
                    // never used. The comparisons are exact, so 0.999 counts as "other".
                    return count == 0 ? variants[0] : count == 1 ? variants[1] : variants[2];
            }
        }

        /// <summary>
        /// Splits a text into plain parts and "{name}" placeholders, in order. intParamName is the
        /// placeholder as a number, or -1 when it is not one. An unclosed "{" is plain text.
        /// </summary>
        public static void AnalyzeFormatString(string format, Action<bool, string, int, string> onPart)
        {
            if (string.IsNullOrEmpty(format))
            {
                return;
            }

            var start = 0;
            while (start < format.Length)
            {
                var open = format.IndexOf('{', start);
                var close = open < 0 ? -1 : format.IndexOf('}', open + 1);
                if (open < 0 || close < 0)
                {
                    onPart(false, null, -1, format.Substring(start));
                    return;
                }

                if (open > start)
                {
                    onPart(false, null, -1, format.Substring(start, open - start));
                }
                var name = format.Substring(open + 1, close - open - 1);
                // NumberStyles.None accepts digits only, so "+1", " 1" or "-1" all give -1. An
                // empty "{}" also gives -1, with an empty name.
                onPart(true, name, int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var index) ? index : -1, null);
                start = close + 1;
            }
        }
    }
}
