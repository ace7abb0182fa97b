using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.UI.Language.Attached;

namespace Ixtelin.Installer.UI.Language.Service
{
    /// <summary>
    /// The case transform applied to a localized text.
    /// </summary>
    public enum TextCases
    {
        Original,
        Upper,
    }

    public class LanguageChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The active string table and its language.
    /// </summary>
    public interface ILanguageResource
    {
        string CurrentLanguageTag { get; }

        event EventHandler<LanguageChangedEventArgs> LanguageChanged;
    }

    /// <summary>
    /// Looks texts up by key in the strings file of the current language, Language/Strings/&lt;tag&gt;.json
    /// beside the app; a key it lacks, or a language with no file, falls back to en-US.
    /// </summary>
    public static class LanguageService
    {
        private static readonly string StringsFolder = Path.Combine(AppContext.BaseDirectory, "Language", "Strings");
        private static readonly LanguageResource _resource = new LanguageResource();

        public static bool IsInitialized { get; private set; }

        public static ILanguageResource Resource => _resource;

        /// <summary>
        /// Loads the strings of the language an alias names (for example "de", "de-DE" or
        /// "German"); an unknown one gives en-US.
        /// </summary>
        public static void Initialize(string language)
        {
            if (!LanguageTags.TryGetLanguageTagKey(language, out var tag))
            {
                tag = LanguageTags.Default;
            }
            var texts = ReadStrings(LanguageTags.Default);
            if (tag != LanguageTags.Default)
            {
                foreach (var text in ReadStrings(tag))
                {
                    texts[text.Key] = text.Value;
                }
            }
            _resource.SetTexts(tag, texts);
            IsInitialized = true;
        }

        /// <summary>
        /// The text of a key with its {0}..{n} parameters filled; null for an unknown key.
        /// </summary>
        public static string GetText(string key, TextCases textCase = TextCases.Original, params object[] parameters)
        {
            if (key == null || !_resource.Texts.TryGetValue(key, out var text))
            {
                return null;
            }
            if (parameters != null && parameters.Length > 0)
            {
                text = TextHelper.FormatString(text, parameters);
            }
            return TextHelper.ApplyTextCase(text, textCase);
        }

        public static string GetText(string key, params object[] args)
        {
            return GetText(key, TextCases.Original, args);
        }

        private static Dictionary<string, string> ReadStrings(string tag)
        {
            var file = Path.Combine(StringsFolder, tag + ".json");
            if (!File.Exists(file))
            {
                return new Dictionary<string, string>();
            }
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new Dictionary<string, string>();
        }

        private class LanguageResource : ILanguageResource
        {
            public string CurrentLanguageTag { get; private set; } = LanguageTags.Default;

            public Dictionary<string, string> Texts { get; private set; } = new Dictionary<string, string>();

            public event EventHandler<LanguageChangedEventArgs> LanguageChanged;

            public void SetTexts(string tag, Dictionary<string, string> texts)
            {
                var changed = CurrentLanguageTag != tag;
                Texts = texts;
                CurrentLanguageTag = tag;
                if (changed)
                {
                    LanguageChanged?.Invoke(this, new LanguageChangedEventArgs());
                }
            }
        }
    }
}
