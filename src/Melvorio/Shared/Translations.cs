using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Melvorio.Shared
{
    /// <summary>
    /// The mod's strings: read from the translation files embedded in the assembly, with an
    /// optional override file per language in the config folder, and added to the game's
    /// localization whenever the language changes.
    /// </summary>
    internal static class Translations
    {
        // The languages the mod ships strings for.
        public static readonly string[] Shipped =
            new[] { "English", "Russian", "German", "Chinese", "Portuguese_Brazilian", "Spanish", "French", "Polish", "Turkish" };

        /// <summary>
        /// Language names come from file names, so "english.json" and "English" land on the same
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>>
            Languages = new(StringComparer.OrdinalIgnoreCase);

        private static Dictionary<string, string> _english = new();
        private static string _overrideDir = null!;
        private static bool _hooked;

        private static readonly MethodInfo AddWord = AccessTools.Method(typeof(Localization), "AddWord");
        private static readonly FieldInfo Cache    = AccessTools.Field(typeof(Localization), "m_cache");

        /// <summary>Every translations/*.json resource in the assembly, keyed by language.</summary>
        public static void Load(BepInEx.BaseUnityPlugin plugin)
        {
            Languages.Clear();

            Assembly assembly = plugin.GetType().Assembly;

            foreach (var resource in assembly.GetManifestResourceNames()
                         .Where(n => n.StartsWith("translations/") && n.EndsWith(".json")))
            {
                using var stream = new StreamReader(assembly.GetManifestResourceStream(resource)!);

                // "translations/French.json" is stored under "French"; a second resource for the
                // same name replaces the first.
                Languages[Path.GetFileNameWithoutExtension(resource.Substring("translations/".Length))] =
                    Parse(stream.ReadToEnd());
            }

            // With no English file, the fallback is empty and T falls back to the key itself.
            _english = Languages.TryGetValue("English", out Dictionary<string, string>? english)
                           ? english
                           : new Dictionary<string, string>();
            _overrideDir = Path.Combine(Paths.ConfigPath, "translations", plugin.Info.Metadata.GUID);

            // Load may run more than once; the flag keeps Apply subscribed only once.
            if (!_hooked)
            {
                Localization.OnLanguageChange += Apply;
                _hooked = true;
            }

            Apply();
        }

        public static void Unload()
        {
            if (_hooked)
            {
                Localization.OnLanguageChange -= Apply;
                _hooked = false;
            }
        }

        /// <summary>
        /// The current language's string, falling back to English and then the key itself,
        /// formatted with {0}, {1}... A string that won't format with the arguments it's given
        /// falls back to the English one, and failing that is returned as it is.
        /// </summary>
        public static string T(string key, params object[] args)
        {
            string selected = Localization.instance != null
                                  ? Localization.instance.Localize("$" + key)
                                  : null;

            // A missing word comes back from Localize as the key in brackets, so that is treated
            // the same as nothing found.
            if (string.IsNullOrEmpty(selected) || selected == "[" + key + "]")
                selected = _english.TryGetValue(key, out string? english) ? english : key;

            // With no arguments the string is returned unformatted, so stray braces in it do no
            // harm.
            if (args is null || args.Length == 0)
                return selected;

            try
            {
                return string.Format(selected, args);
            }
            catch (FormatException)
            {
                // A translation whose placeholders don't fit falls back to English; if English
                // fails too, the translated text is returned unformatted.
                return _english.TryGetValue(key, out string? fallback) ? SafeFormat(fallback, args) : selected;
            }
        }

        private static string SafeFormat(string text, object[] args)
        {
            try
            {
                return string.Format(text, args);
            }
            catch (FormatException)
            {
                return text;
            }
        }

        // English is the floor, the language's own file goes over it, and the player's file
        // ("translations/<GUID>/<Language>.json" in the config folder) goes over all that.
        private static void Apply()
        {
            Localization? localization = Localization.instance;

            if (localization is null || AddWord is null)
                return;

            string language = localization.GetSelectedLanguage();
            // A copy, so the merges below never change the stored English table.
            var merged = new Dictionary<string, string>(_english);

            if (Languages.TryGetValue(language, out Dictionary<string, string>? file))
                foreach (var kv in file)
                    merged[kv.Key] = kv.Value;

            try
            {
                // The player's file lies in the config folder, under the plugin's GUID and named
                // after the language.
                string path = Path.Combine(_overrideDir, language + ".json");

                if (File.Exists(path))
                    foreach (var kv in Parse(File.ReadAllText(path)))
                        merged[kv.Key] = kv.Value;
            }
            catch (Exception e)
            {
                // An unreadable player file is logged and skipped; the shipped strings still
                // apply.
                Debug.LogWarning($"Translations: couldn't read the player's {language} file: {e.Message}");
            }

            foreach (var kv in merged)
                _ = AddWord.Invoke(localization, new object[] { kv.Key, kv.Value });

            object? cache = Cache?.GetValue(localization);
            // Words looked up before the change are cached, so the cache is emptied for the new
            // ones to show.
            _ = cache?.GetType().GetMethod("EvictAll")?.Invoke(cache, null);
        }

        /// <summary>The few lines of JSON these files use — no parser dependency for it.</summary>
        private static Dictionary<string, string> Parse(string json)
        {
            var result = new Dictionary<string, string>();

            // Only flat "key": "value" pairs of strings are picked up; anything else in the file
            // is skipped, and a repeated key keeps the last value.
            foreach (Match m in Regex.Matches(json, "\"((?:[^\"\\\\]|\\\\.)*)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
                result[Unescape(m.Groups[1].Value)] = Unescape(m.Groups[2].Value);

            return result;
        }

        private static string Unescape(string s)
        {
            return Regex.Replace(s, @"\\(u[0-9a-fA-F]{4}|.)", m =>
            {
                string body = m.Groups[1].Value;

                return body[0] switch
                       {
                           'n'  => "\n",
                           't'  => "\t",
                           'u'  => ((char)Convert.ToInt32(body.Substring(1), 16)).ToString(),
                           _    => body,
                       };
            });
        }
    }
}
