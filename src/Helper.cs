/*
 * Gives two shared lookups: the folder that holds Transmog.dll under the BepInEx plugin path, and
 * a map from language codes to language names. The folder is searched again on every call. The
 * language map is built on first use and cached in a static field.
 */
using System.Collections.Generic;
using System.Linq;

using BepInEx;

namespace Transmog
{
  public static class Helper
  {
    private static Dictionary<string, string> languages;

    public static string GetModFolder()
    {
      if (Paths.PluginPath != null)
      {
        var dir = new System.IO.DirectoryInfo(Paths.PluginPath);
        if (dir.Exists)
        {
          // Searches all subfolders recursively and takes the first match, and GetFiles does not
          // guarantee an order. If the plugin path is null or missing, or no file is found, the
          // method returns null.
          string[] files = System.IO.Directory.GetFiles(dir.FullName, "Transmog.dll", System.IO.SearchOption.AllDirectories);
          if (files.Any())
          {
            string path = System.IO.Path.GetDirectoryName(files.First());
            if (!string.IsNullOrEmpty(path)) { return path; }
          }
        }
      }

      return null;
    }

    public static Dictionary<string, string> GetLanguages()
    {
      // Built once, and the same instance is returned afterwards, so a caller that changes the
      // returned dictionary changes it for every later caller.
      if (languages == null)
      {
        // The keys are uppercase and some have hyphenated regions, such as "PT-BR". Lookups use
        // the default case-sensitive comparer, so "pt-br" finds no entry.
        languages = new(){
          { "AB", "Abenaki" },
          { "BG", "Bulgarian" },
          { "CS", "Czech" },
          { "DA", "Danish" },
          { "DE", "German" },
          { "EL", "Greek" },
          { "EN", "English" },
          { "ES", "Spanish" },
          { "FI", "Finnish" },
          { "FR", "French" },
          { "HI", "Hindi" },
          { "HR", "Croatian" },
          { "HU", "Hungarian" },
          { "IS", "Icelandic" },
          { "IT", "Italian" },
          { "JA", "Japanese" },
          { "KA", "Georgian" },
          { "KO", "Korean" },
          { "LT", "Lithuanian" },
          { "LV", "Latvian" },
          { "ML", "Macedonian" },
          { "NL", "Dutch" },
          { "NO", "Norwegian" },
          { "PL", "Polish" },
          { "PT-BR", "Portuguese_Brazilian" },
          { "PT-EU", "Portuguese_European" },
          { "RO", "Romanian" },
          { "RU", "Russian" },
          { "SE", "Swedish" },
          { "SK", "Slovak" },
          { "SR", "Serbian" },
          { "TH", "Thai" },
          { "TR", "Turkish" },
          { "UK", "Ukrainian" },
          { "ZH-CN", "Chinese" },
          { "ZH-TW", "Chinese_Trad" },
        };
      }

      return languages;
    }
  }
}
