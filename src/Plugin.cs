/*
 * Loads the mod's texts into the game's localization from three sources. Embedded JSON resources
 * and files in a Translations folder beside the plugin are added through Jötunn in LoadOwn.
 * Override files in the config folder are written word by word with AddWord after the game sets up
 * its language, and again when the main menu is built, so the overrides win. Get localizes a key
 * and fills in its numbered placeholders. Override files are read by a small flat-JSON parser that
 * throws FormatException on malformed input; ApplyOverrides catches the error per file and logs
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
namespace StandingStonesOfValheim
{
    // The mod's texts: the built-in translations, translations next to the mod and override files in the config folder.
    internal static class Texts
    {
        /// <summary>
        /// Resource-name prefix for embedded translations; the text between it and ".json" is the
        /// language.
        /// </summary>
        const string Embedded = "SSoV.Translations.";
        internal static string OverrideFolder { get { return Path.Combine(Path.Combine(Paths.ConfigPath, "StandingStonesOfValheim"), "Translations"); } }

        internal static void LoadOwn()
        {
            var localization = Jotunn.Managers.LocalizationManager.Instance.GetLocalization();
            Assembly assembly = typeof(Texts).Assembly;
            int fromResources = 0, fromFiles = 0;
            foreach (string resource in assembly.GetManifestResourceNames())
            {
                if (!resource.StartsWith(Embedded) || !resource.EndsWith(".json")) continue;
                // A resource named "SSoV.Translations.German.json" gives the language "German".
                string language = resource.Substring(Embedded.Length, resource.Length - Embedded.Length - ".json".Length);
                using (Stream stream = assembly.GetManifestResourceStream(resource))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    localization.AddJsonFile(language, reader.ReadToEnd());
                fromResources++;
            }
            // Translations next to the mod: Translations/{language}/*.json.
            string folder = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "Translations");
            if (Directory.Exists(folder))
                foreach (string languageFolder in Directory.GetDirectories(folder))
                    foreach (string file in Directory.GetFiles(languageFolder, "*.json"))
                    { localization.AddJsonFile(Path.GetFileName(languageFolder), File.ReadAllText(file, Encoding.UTF8)); fromFiles++; }
            if (fromResources == 0 && fromFiles == 0) Plugin.Log.LogWarning("No translations found; the mod's texts will show as keys.");
            Plugin.Debug("Loaded " + fromResources + " built-in and " + fromFiles + " translation files");
        }

        static readonly MethodInfo addWord = AccessTools.Method(typeof(Localization), nameof(Localization.AddWord));
        /// <summary>
        /// The last language overrides were applied for, so the info line is logged only when the
        /// language changes.
        /// </summary>
        static string appliedLanguage;
        // The override files are applied after the game has set up its language.
        [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
        static class SetupLanguagePatch { [HarmonyPriority(Priority.Last)] static void Postfix(Localization __instance, string language) { Texts.ApplyOverrides(__instance, language); } }

        // And again when the main menu is set up.
        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.SetupGui))]
        static class SetupGuiPatch { [HarmonyPriority(Priority.Last)] static void Postfix() { if (Localization.instance != null) Texts.ApplyOverrides(Localization.instance, Localization.instance.GetSelectedLanguage()); } }
        /// <summary>
        /// Localizes a text key and puts the localized arguments in place of {0}, {1}, ...; arguments might be either keys or plain texts.
        /// </summary>
        internal static string Get(string key, params string[] args)
        {
            Localization localization = Localization.instance;
            // The key is passed without its "$", and Get adds it.
            string text = localization.Localize("$" + key);
            // Every occurrence of {i} is replaced, and each argument is localized, so plain text
            // passes through and "$" tokens are translated.
            for (int i = 0; i < args.Length; i++) text = text.Replace("{" + i + "}", localization.Localize(args[i]));
            return text;
        }

        /// <summary>
        /// The number is formatted with the current culture by the default ToString.
        /// </summary>
        internal static string Amount(int amount, string itemToken) { return Get("ssov_amount", amount.ToString(), itemToken); }

        // The override files in the config folder, {language}/*.json, hold flat "key": "text" pairs; a leading $ on a key is optional.
        static void ApplyOverrides(Localization localization, string language)
        {
            // Without a localization object or a language, nothing is applied.
            if (localization == null || string.IsNullOrEmpty(language)) return;
            string folder = Path.Combine(OverrideFolder, language);
            if (!Directory.Exists(folder)) return;
            int replaced = 0;
            foreach (string file in Directory.GetFiles(folder, "*.json"))
            {
                try
                {
                    foreach (KeyValuePair<string, string> pair in ParseFlatJson(File.ReadAllText(file, Encoding.UTF8)))
                    { addWord.Invoke(localization, new object[] { pair.Key.TrimStart('$'), pair.Value }); replaced++; }
                }
                catch (Exception e) { Plugin.Log.LogWarning("Could not read the translation file " + file + ": " + e.Message); }
            }
            // The count covers every pair written, including keys that had no text before.
            if (appliedLanguage != language) Plugin.Log.LogInfo("Applied " + replaced + " translated texts from " + folder);
            appliedLanguage = language;
        }
        /// <summary>
        /// Reads a flat JSON object of "key": "text" pairs (a leading BOM is skipped).
        /// </summary>
        internal static Dictionary<string, string> ParseFlatJson(string json)
        {
            var result = new Dictionary<string, string>();
            int i = 0; Skip(json, ref i); Expect(json, ref i, '{'); Skip(json, ref i);
            // Only a file that is exactly "{}" (with whitespace) returns here; anything else must
            // hold at least one pair.
            if (i < json.Length && json[i] == '}') return result; // Empty file; no changes.
            while (true)
            {
                // A key that appears twice keeps its last value.
                Skip(json, ref i); string key = ReadString(json, ref i); Skip(json, ref i); Expect(json, ref i, ':'); Skip(json, ref i); result[key] = ReadString(json, ref i);
                // The loop stops when no comma follows a pair; a trailing comma fails, because the
                // next ReadString expects a quote.
                Skip(json, ref i); if (i >= json.Length || json[i] != ',') break; i++;
            }
            Expect(json, ref i, '}');
            return result;
        }
        /// <summary>
        /// Skips whitespace and the byte-order mark U+FEFF wherever it appears.
        /// </summary>
        static void Skip(string s, ref int i) { while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == 0xFEFF)) i++; }
        static void Expect(string s, ref int i, char c) { if (i >= s.Length || s[i] != c) throw new FormatException("expected '" + c + "' at position " + i); i++; }
        static string ReadString(string s, ref int i)
        {
            Expect(s, ref i, '"'); var sb = new StringBuilder();
            while (i < s.Length && s[i] != '"') { char c = s[i++]; if (c != '\\') { sb.Append(c); continue; } if (i >= s.Length) break; c = s[i++]; switch (c) { case 'n': sb.Append('\n'); break; case 't': sb.Append('\t'); break; case 'r': sb.Append('\r'); break; case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break; default: sb.Append(c); break; } }
            Expect(s, ref i, '"');
            return sb.ToString();
        }
    }
}
/// <summary>
/// A static dictionary from strings to ints, declared outside the mod's namespace; as a static
/// reference field, it is null until assigned.
/// </summary>
internal class NameTable { internal static Dictionary<string, int> Entries; }
