/*
 * Nested helper types for the admin panel. Some are plain data holders: commands, mod configs,
 * setting rows, items, saved sets, pending changes, description links, spawn entries and weather
 * choices. The rest are small MonoBehaviours that turn Unity EventSystem callbacks into panel
 * behaviour. Hover and focus handlers recolour labels and rings using the panel's shared colours.
 * The drag handlers move a RectTransform and write the result into static position fields of
 * AdminPanel so it can be reused. DescribeBox shows a setting's description, can hold back a text
 * swap while the pointer may be heading into it, and turns clicks on link spans into a deferred
 * JumpToSetting call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MidgardPlus.Content
{
    internal static partial class AdminPanel
    {
        /// <summary>
        /// Immutable pair of the caption shown for a command and the command text itself.
        /// </summary>
        private sealed class Command
        {
            public readonly string Label;
            public readonly string Text;

            public Command(string label, string text)
            {
                Label = label;
                Text = text;
            }
        }

        /// <summary>
        /// Links a mod's GUID, name and version to its BepInEx ConfigFile; Ours is a flag set by
        /// whatever code fills it in.
        /// </summary>
        private sealed class ModConfig
        {
            public string Guid;
            public string Name;
            public string Version;
            public ConfigFile File;
            public bool Ours;
        }

        /// <summary>
        /// One config entry as the panel lists it; ScopeKind starts at -1 and keeps that value
        /// until a scope kind is assigned.
        /// </summary>
        private sealed class SettingRow
        {
            public bool Secret;
            public ModConfig Mod;
            public ConfigDefinition Definition;
            public ConfigEntryBase Entry;
            public string Shown;
            public string Key;
            public string Fallback;
            public int ScopeKind = -1;
        }


        private sealed class ItemInfo
        {
            public string Prefab;
            public string Name;
            public string Origin;
            public string Type;
            public GameObject Item;
            public ItemDrop.ItemData.SharedData Shared;
        }

        /// <summary>
        /// Hover colouring for a button or row; Active pins the lit look regardless of the pointer.
        /// </summary>
        private sealed class Look : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public Text Label;
            public Text Sub;
            public Image Ring;
            public bool Active;
            public Action Enter;

            private bool _hovered;

            public void OnPointerEnter(PointerEventData eventData)
            {
                var selectable = GetComponent<Selectable>();
                // Hover only counts when the object has no Selectable or that Selectable is
                // interactable, so a disabled button does not light up.
                _hovered = selectable == null || selectable.interactable;
                Paint();
                // Enter fires even over a non-interactable control; only the colouring depends on
                // interactability.
                Enter?.Invoke();
            }

            public void OnPointerExit(PointerEventData eventData)
            {
                _hovered = false;
                Paint();
            }

            /// <summary>
            /// An exit event may never arrive while hidden, so hover is forgotten here; no repaint
            /// happens, and the next Paint call draws the unlit colours.
            /// </summary>
            private void OnDisable()
            {
                _hovered = false;
            }

            /// <summary>
            /// Label and Sub switch to Dark when Active or hovered; the ring is hidden only while
            /// Active, so hovering alone leaves it visible.
            /// </summary>
            public void Paint()
            {
                var lit = Active || _hovered;
                if (Label != null)
                {
                    Label.color = lit ? Dark : TextColor;
                }
                if (Sub != null)
                {
                    Sub.color = lit ? Dark : Muted;
                }
                if (Ring != null)
                {
                    Ring.enabled = !Active;
                }
            }
        }

        /// <summary>
        /// Keyboard or controller focus marker: the ring turns Gold on select and back to Edge on
        /// deselect, and Selected runs on each select.
        /// </summary>
        private sealed class Focus : MonoBehaviour, ISelectHandler, IDeselectHandler
        {
            public Image Ring;
            public Action Selected;

            public void OnSelect(BaseEventData eventData)
            {
                if (Ring != null)
                {
                    Ring.color = Gold;
                }
                Selected?.Invoke();
            }

            public void OnDeselect(BaseEventData eventData)
            {
                if (Ring != null)
                {
                    Ring.color = Edge;
                }
            }
        }

        /// <summary>
        /// Moves the whole panel by dragging; the resulting position is kept in _position.
        /// </summary>
        private sealed class Drag : MonoBehaviour, IDragHandler
        {
            public RectTransform Target;

            public void OnDrag(PointerEventData eventData)
            {
                if (Target == null)
                {
                    return;
                }
                var canvas = Target.GetComponentInParent<Canvas>();
                // Pointer delta is in screen pixels but anchoredPosition is in canvas units, so it
                // is divided by the scale factor, e.g. a 10 px drag at scale 2 moves 5 units; with
                // no canvas or a non-positive factor the scale is 1.
                float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
                Target.anchoredPosition += eventData.delta / scale;
                _position = Target.anchoredPosition;
            }
        }


        /// <summary>
        /// Invokes Up when a pointer is released over this object.
        /// </summary>
        private sealed class Release : MonoBehaviour, IPointerUpHandler
        {
            public Action Up;

            public void OnPointerUp(PointerEventData eventData)
            {
                Up?.Invoke();
            }
        }

        /// <summary>
        /// Marks every click on this object as used.
        /// </summary>
        private sealed class Sink : MonoBehaviour, IPointerClickHandler
        {
            public void OnPointerClick(PointerEventData eventData)
            {
                eventData.Use();
            }
        }

        /// <summary>
        /// Same scaled drag as Drag, but Loadout chooses whether the new position goes to
        /// _loutPosition or _barrPosition.
        /// </summary>
        private sealed class BarrDrag : MonoBehaviour, IDragHandler
        {
            public RectTransform Target;
            public bool Loadout;

            public void OnDrag(PointerEventData eventData)
            {
                if (Target == null)
                {
                    return;
                }
                var canvas = Target.GetComponentInParent<Canvas>();
                float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
                Target.anchoredPosition += eventData.delta / scale;
                if (Loadout)
                {
                    _loutPosition = Target.anchoredPosition;
                }
                else
                {
                    _barrPosition = Target.anchoredPosition;
                }
            }
        }


        private sealed class DigDrag : MonoBehaviour, IDragHandler
        {
            public RectTransform Target;

            public void OnDrag(PointerEventData eventData)
            {
                if (Target == null)
                {
                    return;
                }
                var canvas = Target.GetComponentInParent<Canvas>();
                float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
                Target.anchoredPosition += eventData.delta / scale;
                // Clamping runs before the position is saved, so _digPosition always holds the
                // on-screen position, never the raw dragged one.
                KeepOnScreen(Target);
                _digPosition = Target.anchoredPosition;
            }
        }

        /// <summary>
        /// Puts the caret at the end of an InputField once it is focused; Pending stays set across
        /// frames until that happens, then clears so it runs only once.
        /// </summary>
        private sealed class CaretEnd : MonoBehaviour
        {
            public bool Pending;

            private void LateUpdate()
            {
                if (!Pending)
                {
                    return;
                }
                var input = GetComponent<InputField>();
                if (input != null && input.isFocused)
                {
                    // False means no selection: the caret lands after the last character.
                    input.MoveTextEnd(false);
                    Pending = false;
                }
            }
        }

        /// <summary>
        /// A named snapshot of setting values; the Values lookup ignores case, so keys that differ
        /// only in letter case share one slot.
        /// </summary>
        private sealed class SavedSet
        {
            public DateTime SavedAt;
            public string Name = "";
            public string ModVersion = "";
            public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public List<string> Knew = new List<string>();
        }

        /// <summary>
        /// A pending value for one config entry, with its definition.
        /// </summary>
        private sealed class Change
        {
            public ConfigDefinition Definition;
            public ConfigEntryBase Entry;
            public string Value;
        }

        /// <summary>
        /// Resize grip: drag deltas are multiplied by Axis before Grow, so (1,0) resizes width only
        /// and the default (1,1) resizes both.
        /// </summary>
        private sealed class Resize : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
        {
            public RectTransform Target;
            public Image Grip;
            public Vector2 Axis = Vector2.one;
            /// <summary>
            /// The resting grip colour is Gold at 55% alpha.
            /// </summary>
            public Color Rest = new Color(Gold.r, Gold.g, Gold.b, 0.55f);
            public Color Lit = GoldLit;

            private bool _dragging;
            private bool _hinted;

            public void OnBeginDrag(PointerEventData eventData)
            {
                _dragging = true;
                Paint(true);
            }

            public void OnDrag(PointerEventData eventData)
            {
                // Grow is called for every drag event; Settle runs only once, when the drag ends.
                Grow(Target, Vector2.Scale(eventData.delta, Axis));
            }

            public void OnEndDrag(PointerEventData eventData)
            {
                _dragging = false;
                Paint(false);
                Settle();
            }

            public void OnPointerClick(PointerEventData eventData)
            {
                // A double click restores the default size instead of resizing.
                if (eventData.clickCount >= 2)
                {
                    ResetSize();
                }
            }

            public void OnPointerEnter(PointerEventData eventData)
            {
                Paint(true);
                // _hinted records that this grip wrote the status line, so exit only clears a hint
                // it placed itself.
                if (_status != null)
                {
                    _hinted = true;
                    _status.text = Loc.T("panel_resize_hint");
                    _status.color = Muted;
                }
            }

            public void OnPointerExit(PointerEventData eventData)
            {
                // While a drag is in progress the grip stays lit even after the pointer leaves it;
                // OnEndDrag unlights it.
                if (!_dragging)
                {
                    Paint(false);
                }
                if (_status != null && _hinted)
                {
                    _hinted = false;
                    _status.text = "";
                    // After clearing the hint, Refresh is called to rebuild the status line.
                    Refresh();
                }
            }

            private void Paint(bool lit)
            {
                if (Grip != null)
                {
                    Grip.color = lit ? Lit : Rest;
                }
            }
        }

        /// <summary>
        /// Marker component carrying an open/closed flag.
        /// </summary>
        private sealed class FoldMark : MonoBehaviour
        {
            public bool Open;
        }

        /// <summary>
        /// Clickable span in a description: Start and Length count characters of the visible plain
        /// text, the same indices CharAt returns, and Guid with Key identify the target setting.
        /// </summary>
        private sealed class AboutLink
        {
            public int Start;
            public int Length;
            public string Guid;
            public string Key;
        }

        /// <summary>
        /// Text is what the label displays; Visible is the plain form used for hit testing, and
        /// when it is null CharAt derives it from Text.
        /// </summary>
        private sealed class AboutText
        {
            public string Text;
            public string Visible;
            public List<AboutLink> Links;
        }

        /// <summary>
        /// Holds a row count and lists of link spans keyed by string.
        /// </summary>
        private sealed class LinkCache
        {
            public int Rows;
            public Dictionary<string, List<SettingLinkSpan>> Spans;
        }

        // Briefly tints the touched row so a press reads as registered.
        private sealed class Flash : MonoBehaviour
        {
            /// <summary>
            /// _rest holds the image's colour at Begin and is restored exactly when the flash ends.
            /// </summary>
            private Image _back;
            private Color _rest;
            private float _since;

            public void Begin(Image back)
            {
                _back = back;
                _rest = back.color;
                // Unscaled time keeps the flash running when the game's time scale is changed or
                // zero.
                _since = Time.unscaledTime;
                Paint(0f);
            }

            private void Update()
            {
                if (_back == null)
                {
                    // If the image is destroyed, the component removes itself rather than touching
                    // a dead reference.
                    Destroy(this);
                    return;
                }

                // t runs from 0 to 1 over FlashSeconds; at 1 or later the colour is reset and the
                // component removed.
                var t = (Time.unscaledTime - _since) / FlashSeconds;
                if (t >= 1f)
                {
                    _back.color = _rest;
                    Destroy(this);
                    return;
                }

                Paint(t);
            }

            private void Paint(float t)
            {
                // During the first half, sin(6πt) makes 1.5 cycles around 0.5 (t=1/12 gives glow
                // 1). During the second half, glow falls linearly from 1 at t=0.5 to 0 at t=1. The
                // tint reaches at most 55% of the way to Gold.
                float glow = t < 0.5f ? 0.5f + 0.5f * Mathf.Sin(t * 6f * Mathf.PI) : (1f - t) * 2f;
                _back.color = Color.Lerp(_rest, Gold, Mathf.Clamp01(glow) * 0.55f);
            }
        }

        /// <summary>
        /// Description pane for the focused setting, with clickable links and scrolling.
        /// </summary>
        private sealed class DescribeBox : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
        {
            public Text Label;
            public ScrollRect Scroll;

            private AboutText _current;
            private AboutText _pending;
            private float _pendingAt;
            private bool _inside;
            private TextGenerator _measure;

            public void Show(AboutText about, bool hovered)
            {
                // The text swaps at once unless the pointer is hovering a row while the current
                // text has links or overflows and the new text differs. In that case the swap
                // waits, so the user can move into the box to click or scroll.
                if (!(hovered && _current != null
                    && ((_current.Links != null && _current.Links.Count > 0) || Overflows())
                    && !ReferenceEquals(_current, about)))
                {
                    _pending = null;
                    Apply(about);
                    return;
                }
                _pending = about;
                _pendingAt = Time.unscaledTime;
            }

            private bool Overflows()
            {
                if (Scroll == null || Scroll.content == null || Scroll.viewport == null)
                {
                    return false;
                }
                // The 1-unit margin stops rounding from counting as overflow.
                return Scroll.content.rect.height > Scroll.viewport.rect.height + 1f;
            }

            private void Apply(AboutText about)
            {
                bool swapped = !ReferenceEquals(about, _current);
                _current = about;
                if (Label != null)
                {
                    Label.text = about.Text;
                }
                // A different row should never open on whatever page was left behind.
                if (swapped && Scroll != null && Scroll.content != null)
                {
                    Scroll.StopMovement();
                    Scroll.content.anchoredPosition = new Vector2(Scroll.content.anchoredPosition.x, 0f);
                }
            }

            private void Update()
            {
                // A deferred swap happens only after HoverHold seconds, and only if the pointer is
                // not inside the box by then.
                if (_pending != null && !_inside && Time.unscaledTime - _pendingAt >= HoverHold)
                {
                    var about = _pending;
                    _pending = null;
                    Apply(about);
                }
            }

            public void OnPointerEnter(PointerEventData eventData)
            {
                _inside = true;
                // Entering the box cancels any waiting swap, so the text being read stays put.
                _pending = null;
            }

            public void OnPointerExit(PointerEventData eventData)
            {
                _inside = false;
            }

            /// <summary>
            /// Clearing on disable stops a stale swap from landing when the box is shown again.
            /// </summary>
            private void OnDisable()
            {
                _inside = false;
                _pending = null;
            }

            public void OnPointerClick(PointerEventData eventData)
            {
                // Only left clicks count, and only when the current text has links.
                if (eventData.button != PointerEventData.InputButton.Left || Label == null || _current == null || _current.Links == null || _current.Links.Count == 0)
                {
                    return;
                }

                int at = CharAt(eventData);
                if (at < 0)
                {
                    return;
                }

                // A wrapped link is split: it answers on any piece.
                foreach (var link in _current.Links)
                {
                    if (at >= link.Start && at < link.Start + link.Length)
                    {
                        var guid = link.Guid;
                        var key = link.Key;
                        // The jump is queued through Later rather than run inside the click
                        // handler, and the queue time is stored in _laterAt.
                        Later(() => JumpToSetting(guid, key));
                        _laterAt = Time.unscaledTime;
                        return;
                    }
                }
            }

            // The character under the cursor. (-1 = none) unity real measurement.
            private int CharAt(PointerEventData eventData)
            {
                var field = Label.rectTransform;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(field, eventData.position, eventData.pressEventCamera, out Vector2 local))
                {
                    return -1;
                }

                // Rich text is switched off for this layout pass, so character indices match link
                // offsets counted in the visible text.
                string shown = _current.Visible ?? Visible(_current.Text);
                if (_measure == null)
                {
                    _measure = new TextGenerator();
                }
                var settings = Label.GetGenerationSettings(field.rect.size);
                settings.richText = false;
                if (!_measure.Populate(shown, settings))
                {
                    return -1;
                }

                // pixelsPerUnit is not 1 under a scaled canvas.
                float ppu = Label.pixelsPerUnit;
                // Scaling the local point by pixelsPerUnit puts it in the same pixel units the
                // TextGenerator reports.
                Vector2 px = local * ppu;
                var lines = _measure.lines;
                var chars = _measure.characters;

                for (int l = 0; l < lines.Count; l++)
                {
                    // topY measures up from the rect centre, so it can be negative.
                    float top = lines[l].topY;
                    float bottom = top - lines[l].height;
                    // Lines whose vertical band does not contain the pointer are skipped.
                    if (px.y > top || px.y < bottom)
                    {
                        continue;
                    }

                    int from = lines[l].startCharIdx;
                    // The last line ends at the total character count; the others end where the
                    // next line starts.
                    int to = l + 1 < lines.Count ? lines[l + 1].startCharIdx : chars.Count;
                    for (int c = from; c < to && c < chars.Count && c < shown.Length; c++)
                    {
                        float left = chars[c].cursorPos.x;
                        if (px.x >= left && px.x <= left + chars[c].charWidth)
                        {
                            return c;
                        }
                    }
                    // A point on a line but past its last character or between glyphs hits
                    // nothing.
                    return -1;
                }
                return -1;
            }
        }

        /// <summary>
        /// Entry for the spawn list; Faction defaults to an empty string rather than null.
        /// </summary>
        private sealed class SpawnInfo
        {
            public string Prefab;
            public string Name;
            public string Category;
            public string Origin;
            public GameObject Item;
            public Sprite Icon;
            public string Faction = "";
        }

        private sealed class WeatherChoice
        {
            public string Name;
            public float Waves;
            public float Raw;
        }
    }
}
