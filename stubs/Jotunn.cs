// Stand-in for Jotunn, the Valheim modding library (not the real library; it is not available here):
// the namespaces the plug-in imports, the NetworkCompatibility attribute, and a GUIManager that builds
// real GameObjects (wood panel, text, button, input field) under a CustomGUIBack canvas root.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    /// <summary>Marks this assembly as the Jotunn stand-in; the plug-in only imports the namespace.</summary>
    public static class JotunnStandIn { }
}

namespace Jotunn.Entities
{
    public static class EntitiesStandIn { }
}

namespace Jotunn.Configs
{
    public static class ConfigsStandIn { }
}

namespace Jotunn.Extensions
{
    public static class ExtensionsStandIn { }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        EveryoneMustHaveMod,
    }

    public enum VersionStrictness
    {
        None,
        Patch,
    }

    /// <summary>Declares how peers must match this mod's version (recorded only; no handshake here).</summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class, AllowMultiple = false)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}

namespace Jotunn.Managers
{
    /// <summary>
    /// Builds UI GameObjects under the parent given. Host side: <see cref="Init"/> (re)starts it as a
    /// new game would, <see cref="Headless"/> makes <see cref="IsHeadless"/> true (no GUI root then).
    /// </summary>
    public class GUIManager
    {
        private static GUIManager _instance;
        private static GameObject _customGUIBack;
        // Read by the plug-in by reflection: outstanding BlockInput(true) requests of all mods.
        private static int InputBlockRequests;

        public static GUIManager Instance => _instance ??= new GUIManager();

        /// <summary>Host switch for IsHeadless(); false unless the host sets it.</summary>
        public static bool Headless { get; set; }

        public static bool IsHeadless() => Headless;

        /// <summary>The canvas root for custom GUI behind the game's own; null when headless. Created on first use.</summary>
        public static GameObject CustomGUIBack
        {
            get
            {
                if (Headless) return null;
                if (_customGUIBack == null) _customGUIBack = CreateGuiRoot();
                return _customGUIBack;
            }
        }

        /// <summary>Host entry: a fresh GUI root (unless headless) and no input block requests.</summary>
        public static void Init()
        {
            _instance ??= new GUIManager();
            InputBlockRequests = 0;
            if (_customGUIBack != null) UnityEngine.Object.Destroy(_customGUIBack);
            _customGUIBack = Headless ? null : CreateGuiRoot();
        }

        /// <summary>Counts block requests; game input counts as blocked while any remain.</summary>
        public static void BlockInput(bool state)
        {
            if (state) InputBlockRequests++;
            else if (InputBlockRequests > 0) InputBlockRequests--;
        }

        private static GameObject CreateGuiRoot()
        {
            var root = new GameObject("CustomGUIBack", typeof(RectTransform), typeof(Canvas));
            var canvas = root.GetComponent<Canvas>();
            canvas.sortingOrder = 1;
            var rt = (RectTransform)root.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
            return root;
        }

        private GUIManager()
        {
            AveriaSerif = new Font("AveriaSerifLibre-Regular");
            AveriaSerifBold = new Font("AveriaSerifLibre-Bold");
        }

        public Font AveriaSerif { get; }
        public Font AveriaSerifBold { get; }
        public Color ValheimBeige { get; } = new Color(0.858f, 0.764f, 0.6f, 1f);
        public DefaultControls.Resources ValheimControlResources { get; } = new DefaultControls.Resources();

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            var go = NewUiObject("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            var image = go.AddComponent<Image>();
            image.color = new Color(0.33f, 0.24f, 0.16f, 0.95f);
            go.AddComponent<CanvasGroup>();
            return go;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height,
            bool addContentSizeFitter)
        {
            var go = NewUiObject("Text", parent, anchorMin, anchorMax, position, width, height);
            var label = go.AddComponent<Text>();
            label.text = text;
            label.font = font ?? AveriaSerif;
            label.fontSize = fontSize;
            label.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            var go = NewUiObject("Button", parent, anchorMin, anchorMax, position, width, height);
            var image = go.AddComponent<Image>();
            image.color = new Color(0.45f, 0.33f, 0.2f, 1f);
            var button = go.AddComponent<Button>();
            button.targetGraphic = image;
            var caption = NewChildText("Text", go.transform, text, AveriaSerifBold, 16, ValheimBeige);
            caption.alignment = TextAnchor.MiddleCenter;
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = null,
            int fontSize = 16, float width = 0f, float height = 0f)
        {
            var go = NewUiObject("InputField", parent, anchorMin, anchorMax, position, width, height);
            var image = go.AddComponent<Image>();
            image.color = new Color(0.1f, 0.08f, 0.06f, 0.9f);
            var placeholder = NewChildText("Placeholder", go.transform, placeholderText ?? string.Empty, AveriaSerif, fontSize,
                new Color(ValheimBeige.r, ValheimBeige.g, ValheimBeige.b, 0.5f));
            placeholder.alignment = TextAnchor.MiddleLeft;
            var textComponent = NewChildText("Text", go.transform, string.Empty, AveriaSerif, fontSize, Color.white);
            textComponent.alignment = TextAnchor.MiddleLeft;
            textComponent.supportRichText = false;
            var input = go.AddComponent<InputField>();
            input.targetGraphic = image;
            input.textComponent = textComponent;
            input.placeholder = placeholder;
            input.contentType = contentType;
            return go;
        }

        /// <summary>Presentational: colours the scroll view's scrollbars in the Valheim style.</summary>
        public void ApplyScrollRectStyle(ScrollRect scrollRect)
        {
            if (scrollRect == null) return;
            foreach (var bar in new[] { scrollRect.verticalScrollbar, scrollRect.horizontalScrollbar })
            {
                if (bar == null) continue;
                var track = bar.GetComponent<Image>();
                if (track != null) track.color = new Color(0f, 0f, 0f, 0.5f);
                if (bar.targetGraphic != null) bar.targetGraphic.color = ValheimBeige;
            }
        }

        private static GameObject NewUiObject(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            if (parent != null) rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            return go;
        }

        private static Text NewChildText(string name, Transform parent, string value, Font font, int fontSize, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(6f, 2f);
            rt.offsetMax = new Vector2(-6f, -2f);
            var text = go.AddComponent<Text>();
            text.text = value;
            text.font = font;
            text.fontSize = fontSize;
            text.color = color;
            return text;
        }
    }
}
