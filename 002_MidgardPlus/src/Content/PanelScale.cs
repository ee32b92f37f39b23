using System;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Sizes the mod's panels with the screen: a panel is drawn at its size on a 1080 pixel high screen and
    /// scaled with the screen's height, never below the smallest scale it was attached with, and kept on screen.
    /// </summary>
    public static class PanelScale
    {
        private const float ReferenceHeight = 1080f;
        private static readonly Dictionary<RectTransform, Action<Vector2>> Moved = new Dictionary<RectTransform, Action<Vector2>>();

        /// <summary>Gives a panel its size and scale; <paramref name="onMoved"/> hears where it was moved to.</summary>
        public static void Attach(RectTransform panel, Vector2 size, float smallest = 0.5f, Action<Vector2> onMoved = null)
        {
            if (panel == null) return;
            if (size != Vector2.zero) panel.sizeDelta = size;
            float scale = Mathf.Max(smallest, Screen.height / ReferenceHeight);
            panel.localScale = new Vector3(scale, scale, 1f);
            if (onMoved != null) Moved[panel] = onMoved;
        }

        /// <summary>Moves a panel back inside the screen when it sticks out; tells whoever listens where it went.</summary>
        public static void KeepOnScreen(RectTransform panel, Action<Vector2> onMoved = null)
        {
            if (panel == null) return;
            Vector2 size = Vector2.Scale(panel.sizeDelta, panel.localScale);
            float halfW = Mathf.Max(0f, (Screen.width - size.x) / 2f);
            float halfH = Mathf.Max(0f, (Screen.height - size.y) / 2f);
            Vector2 was = panel.anchoredPosition;
            Vector2 now = new Vector2(Mathf.Clamp(was.x, -halfW, halfW), Mathf.Clamp(was.y, -halfH, halfH));
            if (now == was) return;
            panel.anchoredPosition = now;
            onMoved?.Invoke(now);
            if (Moved.TryGetValue(panel, out Action<Vector2> listener) && listener != onMoved) listener(now);
        }
    }
}
