using System;
using System.IO;
using HarmonyLib;
using Jotunn.Managers;
using MidgardPlus;
using UnityEngine;
using UnityEngine.UI;
using Random = System.Random;

namespace MidgardPlus.Content
{
    // Replaces the game's title-screen backdrop with a hand-drawn one. Nothing here
    // ships a prefab or a model: the menu is already a Canvas full of RectTransforms,
    // so the backdrop is plain UI — a full-screen image, a slow aurora drift, a
    // glow, a figure with a moving cape, two hundred snowflakes — held by one
    // MonoBehaviour living on the menu's root Canvas.
    //
    // Everything goes when the menu it belongs to is destroyed: the keeper checks
    // its menu every frame and removes itself once that is gone.
    internal static class TitleScreen
    {
        internal const string Prefix = "MidgardPlus.Backdrops.";

        /// <summary>
        /// This is false while the config entry is not bound yet, so nothing is attached before the
        /// plugin has read its settings.
        /// </summary>
        internal static bool Wanted => Plugin.ThemedTitleScreen != null && Plugin.ThemedTitleScreen.Value;

        // The figure's frame and the cape's pivot, in the stage's own 0–1 space.
        private static readonly Vector2 FigureMin = new Vector2(0.2690f, 0.2048f);
        private static readonly Vector2 FigureMax = new Vector2(0.4633f, 0.6650f);
        private static readonly Vector2 CapePivot = new Vector2(0.5725f, 0.5687f);

        // Called from the FejdStartup patch. Anything that fails is logged and the
        // menu is left exactly as the game built it.
        internal static void Attach(FejdStartup menu)
        {
            // Without the main menu there is no canvas to attach to.
            if (menu == null || menu.m_mainMenu == null || !Wanted) return;
            try
            {
                // The game's own canvas: placed first, so everything the game draws
                // afterwards — its banner, the option screens — sits in front of it.
                Canvas canvas = menu.m_mainMenu.GetComponentInParent<Canvas>();
                if (canvas == null) return;
                Transform root = canvas.rootCanvas.transform;
                // A second Start on the same menu finds the backdrop already under the root canvas
                // and leaves it alone, so repeated menu starts never stack copies.
                if (root.Find("MidgardPlus_TitleScreen") != null) return;

                Texture2D backdrop = Load("title_base.jpg", false);
                // Only the base picture is required. The aurora, glow, figure and cape each drop
                // out alone when missing.
                if (backdrop == null) return; // nothing loaded: the game's own menu is unchanged

                Texture2D aurora = Load("title_aurora.png", true);
                Texture2D glow = Load("title_glow.png", true);

                var go = new GameObject("MidgardPlus_TitleScreen", typeof(RectTransform));
                go.layer = menu.m_mainMenu.layer;
                var rect = (RectTransform)go.transform;
                rect.SetParent(root, false);
                // UI siblings draw in order, so being first keeps the backdrop behind every other
                // child of the root canvas, including ones the game adds later.
                rect.SetAsFirstSibling();
                Stretch(rect);

                // The fit: a frame whose shape never moves, holding the whole
                // picture. Everything that has to stay inside the painting — the
                // figure's anchors, the aurora, the glow, the snow — is authored in
                // this frame's own coordinates and so scales whole with it.
                var fit = Child(rect, "Fit");
                var ratio = fit.gameObject.AddComponent<AspectRatioFitter>();
                ratio.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
                // Max(1, height) keeps a zero-height texture from dividing by zero. A 1920×1080
                // picture gives a ratio of about 1.78.
                ratio.aspectRatio = (float)backdrop.width / Mathf.Max(1, backdrop.height);

                var stage = Child(fit, "Stage");

                Layer(stage, "Backdrop", backdrop);
                RawImage auroraImage = aurora != null ? Layer(stage, "Aurora", aurora) : null;
                RawImage glowImage = glow != null ? Layer(stage, "Glow", glow) : null;

                // The figure, sliced at his silhouette. Placed on the stage so it
                // moves with the painting; the snow is added after, in front of him.
                Texture2D figure = Load("title_odin_body.png", true);
                Texture2D cape = Load("title_odin_cape.png", true);
                RectTransform capeRect = null;
                // The body turns about its centre. The cape shares the same frame but uses
                // CapePivot, which LateUpdate rotates around.
                if (figure != null) Figure(Layer(stage, "Figure", figure).rectTransform, new Vector2(0.5f, 0.5f));
                if (cape != null)
                {
                    capeRect = Layer(stage, "Cape", cape).rectTransform;
                    Figure(capeRect, CapePivot);
                }

                // Created after the figure and cape, so the flakes draw in front of them.
                var snow = Child(stage, "Snow");

                // The title sits at the bottom edge, over the painting, outlined so
                // it reads against the painting's mid-tones.
                var titleObject = new GameObject("Title", typeof(RectTransform));
                titleObject.layer = go.layer;
                var title = (RectTransform)titleObject.transform;
                // The title is parented to the full-screen rect, not the stage, so it does not
                // breathe or drift with the painting.
                title.SetParent(rect, false);
                title.anchorMin = new Vector2(0.5f, 0);
                title.anchorMax = new Vector2(0.5f, 0);
                title.pivot = new Vector2(0.5f, 0);
                title.sizeDelta = new Vector2(900, 90);
                title.anchoredPosition = new Vector2(0, 24);
                // the name — the bigger line — on top, the quieter line below it
                var layout = titleObject.AddComponent<VerticalLayoutGroup>();
                layout.childAlignment = TextAnchor.LowerCenter;
                layout.childControlHeight = true;
                layout.childControlWidth = true;
                layout.childForceExpandHeight = false;
                layout.spacing = 0;

                Line(title, "MidgardPlus", HeadFont(), 34, new Color(0.93f, 0.86f, 0.66f, 0.92f));
                Line(title, Loc.T("titlescreen_subtitle", "1.54.2"), BodyFont(), 17,
                    new Color(0.72f, 0.86f, 0.95f, 0.85f));

                var keeper = go.AddComponent<TitleScreenKeeper>();
                keeper.Menu = menu;
                // Entries can be null when an optional picture failed to load. OnDestroy skips the
                // nulls.
                keeper.Textures = new[] { backdrop, aurora, glow, figure, cape };
                keeper.Cape = capeRect;
                keeper.Stage = stage;
                keeper.Aurora = auroraImage;
                keeper.Glow = glowImage;
                // flakes are parented under the stage and positioned in its own
                // coordinates, so they go when the backdrop goes
                keeper.MakeSnow(snow);
                // Sets the visibility before the first LateUpdate, so the backdrop never shows for
                // a frame behind a screen that should hide it.
                keeper.Refresh();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"MidgardPlus could not put up the themed title screen: {ex.Message}. The game's own menu is shown and nothing else is affected.");
            }
        }

        // The figure and his cape: the same frame, the same size — what differs is
        // the pivot each one turns about. The pivot is in the frame's own 0–1 space.
        private static void Figure(RectTransform rect, Vector2 pivot)
        {
            rect.anchorMin = FigureMin;
            rect.anchorMax = FigureMax;
            rect.pivot = pivot;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        private static RectTransform Child(RectTransform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            Stretch(rect);
            return rect;
        }

        private static RawImage Layer(RectTransform parent, string name, Texture2D texture)
        {
            var rect = Child(parent, name);
            var image = rect.gameObject.AddComponent<RawImage>();
            image.texture = texture;
            image.raycastTarget = false;
            return image;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        private static void Line(RectTransform parent, string words, Font font, int size, Color colour)
        {
            var go = new GameObject("Line", typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            var text = go.AddComponent<Text>();
            text.font = font;
            text.fontSize = size;
            text.color = colour;
            text.alignment = TextAnchor.LowerCenter;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            text.text = words;
            var outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(0, 0, 0, 0.6f);
            outline.effectDistance = new Vector2(1.5f, -1.5f);
        }

        // The backdrop pictures are embedded in the DLL and decoded at runtime;
        // LoadImage is looked up by name rather than bound directly.
        private static Texture2D Load(string file, bool alpha)
        {
            try
            {
                using (var stream = typeof(TitleScreen).Assembly.GetManifestResourceStream(Prefix + file))
                {
                    if (stream == null)
                    {
                        Plugin.Log?.LogWarning($"MidgardPlus could not find the title screen picture {file} inside the mod. The game's own menu is shown.");
                        return null;
                    }
                    using (var memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        // The 2×2 size is only a placeholder. LoadImage replaces it with the
                        // picture's own dimensions.
                        var texture = new Texture2D(2, 2, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, false);
                        var loadImage = SafeAccess.Call<Func<Texture2D, byte[], bool>>(
                            typeof(ImageConversion), "LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
                        // A texture that failed to decode is destroyed here, since nothing else
                        // holds a reference to it.
                        if (loadImage == null || !loadImage(texture, memory.ToArray()))
                        {
                            UnityEngine.Object.Destroy(texture);
                            Plugin.Log?.LogWarning($"MidgardPlus could not read the title screen picture {file}. The game's own menu is shown.");
                            return null;
                        }
                        texture.name = "MidgardPlus_TitleScreen_" + file;
                        // Clamp keeps the edges from bleeding into each other when the UV rect is
                        // shifted.
                        texture.wrapMode = TextureWrapMode.Clamp;
                        texture.filterMode = FilterMode.Bilinear;
                        return texture;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"MidgardPlus could not read the title screen picture {file}: {ex.Message}. The game's own menu is shown.");
                return null;
            }
        }

        // Two fonts, and they do different jobs: the display face for the name,
        // the body serif for the line under it.

        // Norsebold: Jotunn's registration of the game's display typeface.
        private static Font HeadFont()
        {
            return PickFont(GUIManager.Instance != null ? GUIManager.Instance.NorseBold : null,
                "Norsebold", "Norse", "AveriaSerifLibre-Bold");
        }

        // AveriaSerifLibre: the serif the game uses for body text.
        private static Font BodyFont()
        {
            return PickFont(GUIManager.Instance != null ? GUIManager.Instance.AveriaSerif : null,
                "AveriaSerifLibre-Regular", "AveriaSerifLibre-Bold", "AveriaSerif");
        }

        // The preferred font when GUIManager has one registered; otherwise a name
        // match over whatever font assets the game already has loaded; then a
        // builtin face so the title is never blank.
        private static Font PickFont(Font preferred, params string[] names)
        {
            if (preferred != null) return preferred;
            // This lists every loaded font asset, not only ones in the scene, so fonts the game
            // loaded but is not showing still match.
            Font[] loaded = Resources.FindObjectsOfTypeAll<Font>();
            // The outer loop runs over names, so the order of the names is the order of
            // preference. A match is a case-insensitive substring.
            foreach (string name in names)
                foreach (Font candidate in loaded)
                    if (candidate != null && candidate.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                        return candidate;
            foreach (string builtinName in new[] { "LegacyRuntime.ttf", "Arial.ttf" })
            {
                try
                {
                    Font builtin = Resources.GetBuiltinResource<Font>(builtinName);
                    if (builtin != null) return builtin;
                }
                catch
                {
                    // try the next one
                }
            }
            // This is the last resort: any loaded font, or null if there are none at all.
            return loaded.Length > 0 ? loaded[0] : null;
        }
    }

    internal sealed class TitleScreenKeeper : MonoBehaviour
    {
        private const int Flakes = 200;
        private const float Tau = (float)(Math.PI * 2);

        internal FejdStartup Menu;
        internal Texture2D[] Textures;
        internal RectTransform Stage;
        internal RawImage Aurora;
        internal RawImage Glow;
        internal RectTransform Cape;
        private CanvasGroup _group;

        // the snowfall: one small soft dot, many instances — cheap 2D instead of
        // a particle system
        private RectTransform _snow;
        private RectTransform[] _flakes;
        private Vector2[] _spot;
        private float[] _fall;
        private float[] _sway;
        private float[] _phase;
        private Texture2D _dot;

        private float _time;
        private bool _shown;

        internal void MakeSnow(RectTransform parent)
        {
            _snow = parent;
            _dot = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            _dot.name = "MidgardPlus_TitleScreen_Flake";
            _dot.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[16 * 16];
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    float dx = (x - 7.5f) / 7.5f, dy = (y - 7.5f) / 7.5f;
                    // The alpha falls off as the square of one minus the distance from the centre,
                    // normalised to 7.5 px. A centre pixel (8,8) gets about 209, and the corners
                    // get 0.
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    pixels[y * 16 + x] = new Color32(255, 255, 255, (byte)(a * a * 255));
                }
            _dot.SetPixels32(pixels);
            // Passing true as the second argument drops the CPU-side copy of the pixels, so
            // SetPixels cannot be called on _dot afterwards.
            _dot.Apply(false, true);

            _flakes = new RectTransform[Flakes];
            _spot = new Vector2[Flakes];
            _fall = new float[Flakes];
            _sway = new float[Flakes];
            _phase = new float[Flakes];
            // A fixed seed gives the same snowfield layout on every menu visit.
            var rng = new Random(1007);
            for (int i = 0; i < Flakes; i++)
            {
                // i % 3 splits the 200 flakes into 67 far, 67 mid and 66 near.
                int kind = i % 3; // far (small, slow) / mid / near (large, fast)
                var go = new GameObject("Flake", typeof(RectTransform));
                go.layer = parent.gameObject.layer;
                var rect = (RectTransform)go.transform;
                rect.SetParent(parent, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.zero;
                float size = kind == 0 ? 2f : kind == 1 ? 3.5f : 6f;
                // Each size is jittered by ±20%, so a near flake ranges from 4.8 to 7.2 units.
                size *= 0.8f + 0.4f * (float)rng.NextDouble();
                rect.sizeDelta = new Vector2(size, size);
                var image = go.AddComponent<RawImage>();
                image.texture = _dot;
                image.raycastTarget = false;
                image.color = new Color(0.85f, 0.92f, 1f, kind == 0 ? 0.45f : kind == 1 ? 0.6f : 0.5f);
                _flakes[i] = rect;
                _spot[i] = new Vector2((float)rng.NextDouble(), (float)rng.NextDouble());
                // Speeds are fractions of the panel height per second. A near flake moves 0.06–0.1
                // and takes roughly 10–17 s to cross the panel.
                _fall[i] = (kind == 0 ? 0.025f : kind == 1 ? 0.045f : 0.08f) * (0.75f + 0.5f * (float)rng.NextDouble());
                // The sway amplitude is jittered from 0.6× to 1.4× of its layer's base.
                _sway[i] = (kind == 0 ? 4f : kind == 1 ? 9f : 16f) * (0.6f + 0.8f * (float)rng.NextDouble());
                _phase[i] = (float)rng.NextDouble() * Tau;
            }
        }

        internal void Refresh()
        {
            if (_group == null)
            {
                _group = gameObject.GetComponent<CanvasGroup>();
                if (_group == null) _group = gameObject.AddComponent<CanvasGroup>();
                // Setting interactable to false as well keeps the group from taking focus or
                // navigation.
                _group.blocksRaycasts = false; // the menu behind it still takes every click
                _group.interactable = false;
            }
            // Hiding works through alpha rather than deactivating the object, so LateUpdate keeps
            // running and can bring the backdrop back or notice that the menu is gone.
            _shown = TitleScreen.Wanted
                && Menu != null && Menu.m_mainMenu != null && Menu.m_mainMenu.activeInHierarchy
                && (Menu.m_characterSelectScreen == null || !Menu.m_characterSelectScreen.activeInHierarchy)
                && (Menu.m_loading == null || !Menu.m_loading.activeInHierarchy);
            _group.alpha = _shown ? 1f : 0f;
        }

        private void LateUpdate()
        {
            // There is no teardown hook to rely on: first sign of the menu gone,
            // gone with it.
            if (Menu == null)
            {
                Destroy(gameObject);
                return;
            }
            Refresh();
            // While hidden, _time does not advance, so the animation resumes where it stopped.
            if (!_shown) return;

            // 0.1 s is the largest step. After a long stall the flakes move at most a tenth of a
            // second's worth.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f); // frame hitches must not jerk the movement
            float t = (_time += dt); // unscaled time, so the menu animates regardless of timeScale
            if (Stage != null)
            {
                // The scale runs from 1.00 to 1.06 and back over 80 s. It starts at exactly 1 when
                // t is 0.
                float breath = 1f + 0.03f * (1f - Mathf.Cos(t * Tau / 80f));
                Stage.localScale = new Vector3(breath, breath, 1f);
                // Periods of 60 s and 47 s do not share a short common multiple, so the ±12 px
                // horizontal and ±5 px vertical drift rarely repeats the same path.
                Stage.anchoredPosition = new Vector2(Mathf.Sin(t * Tau / 60f) * 12f, Mathf.Sin(t * Tau / 47f) * 5f);
            }
            if (Aurora != null)
            {
                float drift = Mathf.Sin(t * 0.21f) * 0.012f + Mathf.Sin(t * 0.53f) * 0.005f;
                // The drift stays within ±0.017, so the 0.96-wide window starts between 0.003 and
                // 0.037 and never samples past the texture's edge, where Clamp would smear the
                // border.
                Aurora.uvRect = new Rect(0.02f + drift, 0f, 0.96f, 1f);
                // The product of the two sines lies in [-1, 1], so the aurora's alpha ranges from
                // 0.55 to 1.
                Aurora.color = new Color(1f, 1f, 1f, 0.55f + 0.45f * (0.5f + 0.5f * Mathf.Sin(t * 0.7f) * Mathf.Sin(t * 0.31f + 1f)));
            }
            if (Glow != null)
                Glow.color = new Color(1f, 1f, 1f, 0.35f + 0.65f * (0.5f + 0.5f * Mathf.Sin(t * Tau / 3f)));
            if (Cape != null)
                Cape.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * 0.9f) * 1.4f + Mathf.Sin(t * 2.3f + 0.7f) * 0.4f);
            if (_flakes == null || _snow == null) return;
            Rect panel = _snow.rect;
            // Before the first layout pass the rect can be zero-sized. Max(1) keeps positions
            // finite.
            float w = Mathf.Max(1f, panel.width), h = Mathf.Max(1f, panel.height);
            for (int i = 0; i < _flakes.Length; i++)
            {
                Vector2 spot = _spot[i];
                spot.y -= _fall[i] * dt;
                // A flake that falls 2% below the bottom reappears at 1.02, just above the top. It
                // is off-panel at both ends, so the jump is not seen.
                if (spot.y < -0.02f) spot.y += 1.04f; // recycle at the top
                _spot[i] = spot;
                // Sway is in canvas units and is not scaled by the panel width, while the spot is
                // a 0–1 fraction of the panel.
                _flakes[i].anchoredPosition = new Vector2(spot.x * w + Mathf.Sin(t * 0.8f + _phase[i]) * _sway[i], spot.y * h);
            }
        }

        private void OnDestroy()
        {
            // The background was at least partially built: release what it held.
            if (Textures != null)
            {
                foreach (var texture in Textures)
                    if (texture != null) Destroy(texture);
                Textures = null;
            }
            if (_dot != null) { Destroy(_dot); _dot = null; }
        }
    }

    // A postfix on FejdStartup.Start(): every time the menu starts, the backdrop
    // is put up (Attach skips it when one is already there).
    [HarmonyPatch(typeof(FejdStartup), "Start")]
    internal static class TitleScreenOnMenu
    {
        private static void Postfix(FejdStartup __instance)
        {
            TitleScreen.Attach(__instance);
        }
    }
}
