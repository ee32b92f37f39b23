// Stand-in for the Jotunn mod library's Jotunn.Managers.GUIManager: the headless check, the custom GUI
// containers (a screen-space Canvas with a back and a front layer), the input block, the Valheim colours
// and fonts, and factories that build buttons, wood panels and text as UnityEngine.UI objects.
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public partial class GUIManager
    {
        private static GUIManager _instance;
        private static GameObject _root;
        private static int _inputBlocks;

        public static GUIManager Instance => _instance ??= new GUIManager();

        /// <summary>Front layer for mods' windows; null when headless or before Jotunn.Main woke.</summary>
        public static GameObject CustomGUIFront { get; private set; }
        /// <summary>Back layer, drawn below CustomGUIFront.</summary>
        public static GameObject CustomGUIBack { get; private set; }

        /// <summary>True when the game runs without a graphics device (a dedicated server).</summary>
        public static bool IsHeadless() => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        /// <summary>Each BlockInput(true) holds a block until a matching BlockInput(false) releases it.</summary>
        public static void BlockInput(bool block)
        {
            if (block) _inputBlocks++;
            else if (_inputBlocks > 0) _inputBlocks--;
        }
        /// <summary>Stand-in: whether some caller holds an input block.</summary>
        public static bool IsInputBlocked => _inputBlocks > 0;

        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);
        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");
        public Font AveriaSerif { get; } = new Font("AveriaSerifLibre-Regular");
        public Font NorseBold { get; } = new Font("Norsebold");

        /// <summary>Builds the containers when there are graphics and they are missing.</summary>
        internal void CreateContainers()
        {
            if (IsHeadless() || (CustomGUIFront != null && CustomGUIBack != null)) return;
            if (_root != null) Object.Destroy(_root);
            _root = new GameObject("JotunnGUI", typeof(RectTransform), typeof(Canvas));
            _root.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            ((RectTransform)_root.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
            Object.DontDestroyOnLoad(_root);
            CustomGUIBack = Layer("CustomGUIBack");
            CustomGUIFront = Layer("CustomGUIFront");
        }

        private static GameObject Layer(string name)
        {
            GameObject layer = new GameObject(name, typeof(RectTransform));
            layer.transform.SetParent(_root.transform, false);
            Stretch((RectTransform)layer.transform);
            return layer;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject button = new GameObject("Button", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            Place(button, parent, anchorMin, anchorMax, position, width, height);
            Image image = button.GetComponent<Image>();
            image.type = Image.Type.Sliced;
            button.GetComponent<Button>().targetGraphic = image;

            GameObject caption = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            caption.transform.SetParent(button.transform, false);
            Stretch((RectTransform)caption.transform);
            Text label = caption.GetComponent<Text>();
            label.text = text;
            label.font = AveriaSerifBold;
            label.fontSize = 16;
            label.color = ValheimOrange;
            label.alignment = TextAnchor.MiddleCenter;
            return button;
        }

        /// <summary>The stand-in has no pointer input, so a draggable panel is built like any other.</summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            GameObject panel = new GameObject("Woodpanel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            Place(panel, parent, anchorMin, anchorMax, position, width, height);
            panel.GetComponent<Image>().type = Image.Type.Sliced;
            return panel;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            Text label = go.GetComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            label.alignment = TextAnchor.MiddleCenter;
            if (outline) go.AddComponent<Outline>().effectColor = outlineColor;
            if (addContentSizeFitter)
            {
                ContentSizeFitter fitter = go.AddComponent<ContentSizeFitter>();
                fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            return go;
        }

        private static void Place(GameObject go, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            go.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;
        }
    }
}
