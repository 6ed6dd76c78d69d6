/*
 * Loads the mod's translations from resources embedded in the assembly and from per-language
 * folders beside the plugin. Whenever the game sets up a language, it adds the player's override
 * words through the game's private AddWord method. Get looks up a key with a "$" prefix and fills
 * numbered placeholders. Override files go through a small hand-written reader that accepts only
 * an object of string pairs and throws FormatException on anything else. ApplyOverrides catches
 * that for each file, so one bad file does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;

namespace StandingStonesOfValheim;

// Translations built into the mod and those shipped beside it are registered at startup. Files the player
// keeps in <game>/BepInEx/config/StandingStonesOfValheim/Translations/<language>/<file>.json are folded into
// the game's own table whenever a language is set up, so the player can edit any text without rebuilding
// the mod.
internal static class Texts
{
  /// <summary>
  /// Resource names are this prefix, the language name and ".json"; for example
  /// "SSoV.Translations.English.json" gives the language "English".
  /// </summary>
  private const string Embedded = "SSoV.Translations.";
  private static readonly MethodInfo addWord = AccessTools.Method(typeof(Localization), "AddWord");
  /// <summary>
  /// The language of the last override pass, used only so the count is logged once per language:
  /// SetupGuiPatch and SetupLanguagePatch can both run for the same language.
  /// </summary>
  private static string appliedLanguage = null;

  internal static string OverrideFolder => Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "StandingStonesOfValheim"), "Translations");

  internal static void LoadOwn()
  {
    CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
    Assembly assembly = typeof(Texts).Assembly;
    int loaded = 0, overrides = 0;
    foreach (string resource in assembly.GetManifestResourceNames())
    {
      if (!resource.StartsWith(Embedded) || !resource.EndsWith(".json")) continue;
      string language = resource.Substring(Embedded.Length, resource.Length - Embedded.Length - ".json".Length);
      using (Stream stream = assembly.GetManifestResourceStream(resource))
      using (var reader = new StreamReader(stream, Encoding.UTF8))
        localization.AddJsonFile(language, reader.ReadToEnd());
      loaded++;
    }
    // The files beside the mod, one folder per language.
    string shipped = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "Translations");
    if (Directory.Exists(shipped))
    {
      foreach (string folder in Directory.GetDirectories(shipped))
        foreach (string file in Directory.GetFiles(folder, "*.json"))
        {
          // The folder's name is taken as the language, so every json file in it adds to that
          // language; the counters count files, not words.
          localization.AddJsonFile(Path.GetFileName(folder), File.ReadAllText(file, Encoding.UTF8));
          overrides++;
        }
    }
    if (loaded == 0 && overrides == 0)
      Plugin.Log.LogWarning("No translations found; the mod's texts will show as keys.");
    Plugin.Debug("Loaded " + loaded + " built-in and " + overrides + " translation files");
  }

  internal static string Get(string key, params string[] args)
  {
    Localization l = Localization.instance;
    // Each "{i}" is replaced by the localized args[i], so a token such as an item's "$" name shows
    // in the selected language; a placeholder with no matching argument stays in the text.
    string text = l.Localize("$" + key);
    for (int i = 0; i < args.Length; i++)
      text = text.Replace("{" + i + "}", l.Localize(args[i]));
    return text;
  }

  internal static string Amount(int amount, string itemToken)
  {
    return Get("ssov_amount", amount.ToString(), itemToken);
  }

  // Folds the files the player has edited into the game's own translation table. Only ever adds words.
  private static void ApplyOverrides(Localization localization, string language)
  {
    if (localization == null || string.IsNullOrEmpty(language)) return;
    string folder = Path.Combine(OverrideFolder, language);
    if (!Directory.Exists(folder)) return;
    int words = 0;
    foreach (string file in Directory.GetFiles(folder, "*.json"))
    {
      try
      {
        foreach (KeyValuePair<string, string> entry in ParseFlatJson(File.ReadAllText(file, Encoding.UTF8)))
        {
          addWord.Invoke(localization, new object[] { entry.Key.TrimStart('$'), entry.Value });
          words++;
        }
      }
      catch (Exception exception)
      {
        Plugin.Log.LogWarning("Could not read the translation file " + file + ": " + exception.Message);
      }
    }
    if (appliedLanguage != language) Plugin.Log.LogInfo("Applied " + words + " translated texts from " + folder);
    appliedLanguage = language;
  }

  [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
  private static class SetupLanguagePatch
  {
    /// <summary>
    /// Running last puts these words in after any other patch of SetupLanguage has run.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Localization __instance, string language)
    {
      ApplyOverrides(__instance, language);
    }
  }

  // Also applied when the start menu is set up, for the language already selected.
  [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.SetupGui))]
  private static class SetupGuiPatch
  {
    [HarmonyPriority(Priority.Last)]
    private static void Postfix()
    {
      if (Localization.instance != null) ApplyOverrides(Localization.instance, Localization.instance.GetSelectedLanguage());
    }
  }

  // A minimal reader for a flat JSON object of string keys and string values.
  internal static Dictionary<string, string> ParseFlatJson(string json)
  {
    var result = new Dictionary<string, string>();
    int i = 0;
    Skip(json, ref i);
    Expect(json, ref i, '{');
    Skip(json, ref i);
    // An empty object "{}" gives an empty dictionary; a trailing comma before "}" throws, because
    // ReadString then expects a quote.
    if (i < json.Length && json[i] == '}') return result;
    while (true)
    {
      Skip(json, ref i);
      string key = ReadString(json, ref i);
      Skip(json, ref i);
      Expect(json, ref i, ':');
      Skip(json, ref i);
      // A key that appears twice keeps its last value.
      result[key] = ReadString(json, ref i);
      Skip(json, ref i);
      if (i < json.Length && json[i] == ',') { i++; continue; }
      break;
    }
    Expect(json, ref i, '}');
    return result;
  }

  private static void Skip(string s, ref int i)
  {
    while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\uFEFF')) i++;
  }

  private static void Expect(string s, ref int i, char c)
  {
    if (i >= s.Length || s[i] != c) throw new FormatException("expected '" + c + "' at position " + i);
    i++;
  }

  private static string ReadString(string s, ref int i)
  {
    Expect(s, ref i, '"');
    var builder = new StringBuilder();
    while (i < s.Length && s[i] != '"')
    {
      char c = s[i++];
      if (c != '\\') { builder.Append(c); continue; }
      // A backslash at the very end stops reading, and the Expect that follows then throws because
      // no closing quote is left.
      if (i >= s.Length) break;
      char e = s[i++];
      switch (e)
      {
        case 'n': builder.Append('\n'); break;
        case 't': builder.Append('\t'); break;
        case 'r': builder.Append('\r'); break;
        case 'u': builder.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
        default: builder.Append(e); break;
      }
    }
    Expect(s, ref i, '"');
    return builder.ToString();
  }
}
