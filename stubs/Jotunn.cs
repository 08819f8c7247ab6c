// Stand-in for the Jotunn modding library: its logger, translations, the GUI roots of a scene and
// plain UI builders. Its styled game windows and its server synchronisation are not rebuilt; the
// network attributes are kept as markers only.
using System;
using System.Collections.Generic;
using System.Text.Json;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        public static void LogInfo(object data) => System.Console.WriteLine($"[Info] {data}");

        public static void LogWarning(object data) => System.Console.WriteLine($"[Warning] {data}");

        public static void LogError(object data) => System.Console.WriteLine($"[Error] {data}");
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        ClientMustHaveMod,
    }

    public enum VersionStrictness
    {
        Minor,
    }

    public enum AdminOnlyStrictness
    {
        Always,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness behaviour)
        {
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        /// <summary>The game's language setting; this stand-in's game is set to English.</summary>
        private const string SelectedLanguage = "English";

        private readonly Dictionary<string, Dictionary<string, string>> languages = new();

        /// <summary>Adds the texts of a JSON object of keys (without "$") and texts.</summary>
        public void AddJsonFile(string language, string fileContent)
        {
            if (!languages.TryGetValue(language, out var texts))
            {
                languages[language] = texts = new Dictionary<string, string>();
            }

            foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, string>>(fileContent))
            {
                texts[pair.Key] = pair.Value;
            }
        }

        /// <summary>The selected language's text for "$key", else the word in square brackets.</summary>
        public string TryTranslate(string word) =>
            languages.TryGetValue(SelectedLanguage, out var texts) && texts.TryGetValue(word.TrimStart('$'), out var text)
                ? text
                : $"[{word}]";
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new();

        /// <summary>Raised by the host once the languages are loaded, before the main scene.</summary>
        public static Action OnLocalizationAdded;

        private readonly CustomLocalization localization = new();

        public CustomLocalization GetLocalization() => localization;
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new();

        /// <summary>The GUI roots of the current scene, set by the host when a scene is loaded.</summary>
        public static GameObject CustomGUIFront;
        public static GameObject CustomGUIBack;

        /// <summary>Raised by the host when a scene's GUI is up.</summary>
        public static Action OnCustomGUIAvailable;

        public Font AveriaSerif { get; } = new() { name = "AveriaSerif" };
        public Font AveriaSerifBold { get; } = new() { name = "AveriaSerifBold" };
        public Color ValheimOrange { get; } = new(1f, 0.631f, 0.235f);

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true) =>
            Create("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var textObject = Create("Text", parent, anchorMin, anchorMax, position, width, height, typeof(Text));
            textObject.GetComponent<Text>().text = text;
            return textObject;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
        {
            var button = Create("Button", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button), typeof(Text));
            button.GetComponent<Text>().text = text;
            return button;
        }

        public GameObject CreateToggle(Transform parent, float width, float height) =>
            Create("Toggle", parent, default, default, default, width, height, typeof(Toggle));

        private static GameObject Create(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, params Type[] components)
        {
            var gameObject = new GameObject(name, components);
            var rectTransform = gameObject.AddComponent<RectTransform>();
            rectTransform.anchorMin = anchorMin;
            rectTransform.anchorMax = anchorMax;
            rectTransform.anchoredPosition = position;
            rectTransform.sizeDelta = new Vector2(width, height);
            rectTransform.SetParent(parent);
            return gameObject;
        }
    }
}
