/*
 * Resolves language aliases such as short codes, three-letter codes, names and regional variants
 * to one canonical language tag. The static constructor builds an ordered table of tags and their
 * aliases. Both lookups scan that table in order with a case-insensitive match and use the first
 * row that contains the value. One lookup returns the canonical tag, and the other returns a copy
 * of that row's alias list. Default and en_EN both hold "en-US".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtelin.Installer.Core.Models
{
    public static class LanguageTags
    {
        public const string en_EN = "en-US";
        public const string fr_FR = "fr-FR";
        public const string ru_RU = "ru-RU";
        public const string pt_BR = "pt-BR";
        public const string de_DE = "de-DE";
        public const string es_ES = "es-ES";
        public const string zh_CN = "zh-CN";
        public const string zh_TW = "zh-TW";
        public const string ja_JP = "ja-JP";
        public const string ko_KR = "ko-KR";
        public const string Default = "en-US";
        /// <summary>
        /// A list rather than a dictionary, so row order decides which tag wins an alias. Each row
        /// lists its own tag among its aliases, so a tag maps to itself.
        /// </summary>
        static List<KeyValuePair<string, string[]>> _tagDic;
        static LanguageTags()
        {
            _tagDic = new List<KeyValuePair<string, string[]>>();
            _tagDic.Add(new KeyValuePair<string, string[]>("en-US", new string[] { "en-US", "en", "eng", "English" }));
            _tagDic.Add(new KeyValuePair<string, string[]>(fr_FR, new string[] { fr_FR, "fr", "frn", "French" }));
            _tagDic.Add(new KeyValuePair<string, string[]>(ru_RU, new string[] { ru_RU, "ru", "rus", "Russian" }));
            _tagDic.Add(new KeyValuePair<string, string[]>(pt_BR, new string[] { pt_BR, "pt", "pob", "Portuguese" }));
            _tagDic.Add(new KeyValuePair<string, string[]>(de_DE, new string[] { de_DE, "de", "ger", "German" }));
            _tagDic.Add(new KeyValuePair<string, string[]>(es_ES, new string[] { es_ES, "es", "spn", "Spanish" }));
            // Chinese rows list their tag twice, so their alias lists have seven entries.
            _tagDic.Add(new KeyValuePair<string, string[]>(zh_CN, new string[] { zh_CN, zh_CN, "chs", "zh-Hans", "zh-SG", "zh-MY", "Chinese Simplified" }));
            _tagDic.Add(new KeyValuePair<string, string[]>(zh_TW, new string[] { zh_TW, zh_TW, "cht", "zh-Hant", "zh-HK", "zh-MO", "Chinese Traditional" }));
            _tagDic.Add(new KeyValuePair<string, string[]>(ja_JP, new string[] { ja_JP, "ja", "jpn", "Japanese" }));
            _tagDic.Add(new KeyValuePair<string, string[]>(ko_KR, new string[] { ko_KR, "ko", "kor", "Korean" }));
        }

        /// <summary>
        /// Find returns a default pair with a null Key on a miss, and the empty check uses that to
        /// detect no match. For example, "ENG" gives "en-US" and "zh-HK" gives "zh-TW". "it", null
        /// or an empty value gives false with languageTag null.
        /// </summary>
        public static bool TryGetLanguageTagKey(string value, out string languageTag)
        {
            languageTag = null;
            if (!string.IsNullOrEmpty(value))
            {
                if (!string.IsNullOrEmpty(_tagDic.Find(x => x.Value.Any(s => s.Equals(value, StringComparison.OrdinalIgnoreCase))).Key))
                {
                    var resultKV = _tagDic.Find(x => x.Value.Any(s => s.Equals(value, StringComparison.OrdinalIgnoreCase)));
                    languageTag = resultKV.Key;
                }
            }
            return !string.IsNullOrEmpty(languageTag);
        }


        /// <summary>
        /// Returns a new list with the matched row's aliases, duplicates included. For example,
        /// "Japanese" gives ["ja-JP","ja","jpn","Japanese"], and "chs" gives seven entries starting
        /// with "zh-CN" twice. A miss or an empty input leaves the list null and returns false.
        /// </summary>
        public static bool TryGetLanguageTagValue(string value, out List<string> languageTagValue)
    {
        languageTagValue = null;
        if (!string.IsNullOrEmpty(value))
        {
            if (!string.IsNullOrEmpty(_tagDic.Find(x => x.Value.Any(s => s.Equals(value, StringComparison.OrdinalIgnoreCase))).Key))
            {
                var resultKV = _tagDic.Find(x => x.Value.Any(s => s.Equals(value, StringComparison.OrdinalIgnoreCase)));
                languageTagValue = resultKV.Value.ToList();
            }
        }
        return (languageTagValue?.Count > 0);
    }
    }

}
