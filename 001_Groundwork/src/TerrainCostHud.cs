/*
 * Replaces the build HUD's requirement row with a strip of cards: one card per interchangeable
 * terrain cost, plus a crafting-station card when the native row shows one. Show looks up the
 * alternatives for the selected piece and keeps one static instance as the next sibling of the
 * native row. It hides that row through a CanvasGroup, saving the row's earlier alpha and raycast
 * flag so that Hide or OnDestroy can restore them. Draw copies the row's layout, clones the first
 * requirement slot as cards and its amount text as "or" separators, and scales the strip to fit.
 * It skips the rebuild while its cached inputs are unchanged.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Groundwork
{
    internal sealed class TerrainCostHud : MonoBehaviour
    {
        /// <summary>
        /// The single live strip. Show replaces it whenever the native row it hides is no longer
        /// the current one.
        /// </summary>
        private static TerrainCostHud instance;
        /// <summary>
        /// Cards are pooled. Indices below the alternative count show costs, the next one mirrors
        /// the station slot, and extra cards are deactivated rather than destroyed.
        /// </summary>
        private readonly List<Card> cards = new List<Card>();
        private readonly List<TMP_Text> separators = new List<TMP_Text>();
        private RectTransform area;
        private RectTransform frame;
        private GameObject template;
        /// <summary>
        /// The CanvasGroup used to hide the native requirement row. addedGroup records whether this
        /// class added it, so OnDestroy removes only a group it created.
        /// </summary>
        private CanvasGroup native;
        private bool addedGroup;
        private bool visible;
        private bool nativeRaycasts;
        private float nativeAlpha;
        /// <summary>
        /// displayed through lastSize hold the inputs of the last full layout. Draw compares them
        /// to skip rebuilding, and Hide clears displayed to force the next rebuild.
        /// </summary>
        private TerrainAlternativeCost displayed;
        private int lastRevision;
        private string lastLanguage;
        private bool lastFree, lastStation;
        /// <summary>
        /// Wraps the native station slot, which station cards copy their icon, name, tooltip and
        /// amount from.
        /// </summary>
        private Card nativeStation;
        private Vector2 lastSize;

        internal static void Show(Hud hud, Piece piece)
        {
            TerrainAlternativeCost cost = TerrainToolRangeSystem.AlternativesFor(piece);
            GameObject[] slots = hud.m_requirementItems;
            // With no alternatives, no requirement slots or no local player there is nothing to
            // show, so any existing strip is hidden and the native row comes back.
            if (cost == null || cost.Rows.Length == 0 || slots.Length == 0
                || !slots[0]
                || !Player.m_localPlayer)
            {
                if (instance)
                {
                    instance.Hide();
                }
                return;
            }

            RectTransform row = (RectTransform)slots[0].transform.parent;
            // Rebuild when the instance was destroyed, lost its CanvasGroup, or hides a different
            // row than the parent of the current first slot.
            if (!instance || !instance.native
                || instance.native.transform != row)
            {
                Clear();
                GameObject host = new GameObject(
                    "Groundwork_TerrainAlternatives",
                    typeof(RectTransform));
                host.transform.SetParent(row.parent, false);
                // Placing the strip right after the native row gives it the same position in its
                // parent's child order.
                host.transform.SetSiblingIndex(row.GetSiblingIndex() + 1);
                instance = host.AddComponent<TerrainCostHud>();
                instance.area = (RectTransform)host.transform;
                instance.template = slots[0];
                instance.native = row.GetComponent<CanvasGroup>();
                if (!instance.native)
                {
                    instance.native = row.gameObject.AddComponent<CanvasGroup>();
                    instance.addedGroup = true;
                }
            }
            instance.Draw(piece, cost, slots);
        }

        private void Draw(Piece piece, TerrainAlternativeCost cost, GameObject[] slots)
        {
            RectTransform source = (RectTransform)native.transform;
            // An inactive native row means the requirement panel is not showing, so the strip
            // hides too.
            if (!source.gameObject.activeInHierarchy)
            {
                Hide();
                return;
            }
            // Save the native values only on the hidden-to-shown transition. Saving again while
            // already hidden would record the zero alpha and lose the originals.
            if (!visible)
            {
                nativeAlpha = native.alpha;
                nativeRaycasts = native.blocksRaycasts;
                native.alpha = 0f;
                native.blocksRaycasts = false;
                gameObject.SetActive(true);
                visible = true;
            }
            bool free = TerrainAlternativeCost.Free(Player.m_localPlayer, piece);
            string language = Localization.instance.GetSelectedLanguage();
            bool station = piece.m_craftingStation && slots.Length > 1 && slots[1].activeSelf;
            if (station && nativeStation == null)
            {
                nativeStation = new Card((RectTransform)slots[1].transform);
            }
            // When every layout input is unchanged, only the station card is refreshed, because
            // its text is copied from the native slot each call. It sits at index Rows.Length,
            // right after the alternatives.
            if (lastStation == station && displayed == cost && lastRevision == cost.Revision
                && lastFree == free && lastLanguage == language
                && lastSize == source.rect.size
                && area.anchoredPosition == source.anchoredPosition
                && area.localScale == source.localScale)
            {
                if (station)
                {
                    UpdateStation(cards[cost.Rows.Length]);
                }
                return;
            }
            lastStation = station;
            displayed = cost;
            lastRevision = cost.Revision;
            lastFree = free;
            lastLanguage = language;
            lastSize = source.rect.size;

            // Mirror the hidden row's anchors, size, position and scale so the strip occupies
            // exactly its spot.
            area.anchorMin = source.anchorMin;
            area.anchorMax = source.anchorMax;
            area.pivot = source.pivot;
            area.sizeDelta = source.sizeDelta;
            area.anchoredPosition = source.anchoredPosition;
            area.localScale = source.localScale;

            int count = cost.Rows.Length;
            int visibleCount = count + (station ? 1 : 0);
            while (cards.Count < visibleCount)
            {
                RectTransform copy = (RectTransform)Object.Instantiate(
                    template,
                    area,
                    false).transform;
                // Left-middle anchors and pivot make anchoredPosition.x the card's left edge,
                // measured from the strip's left edge. The x accumulator below relies on this.
                copy.pivot = copy.anchorMax = copy.anchorMin = new Vector2(0f, 0.5f);
                cards.Add(new Card(copy));
            }
            string orText = GroundworkLocalization.Text("groundwork_cost_or", "or");
            // One separator goes between each pair of alternatives: three alternatives need two
            // separators, one needs none.
            while (separators.Count < Mathf.Max(0, count - 1))
            {
                TMP_Text copy = Object.Instantiate(cards[0].Amount, area, false);
                copy.rectTransform.pivot = copy.rectTransform.anchorMax
                    = copy.rectTransform.anchorMin = new Vector2(0f, 0.5f);
                copy.enableAutoSizing = false;
                copy.fontSize = 12f;
                copy.alignment = TextAlignmentOptions.Center;
                copy.color = Color.white;
                copy.raycastTarget = false;
                separators.Add(copy);
            }

            float cardWidth = ((RectTransform)template.transform).rect.width;
            // The separator is the measured width of the "or" text plus 6 of padding, but never
            // less than 20.
            float separatorWidth = count > 1
                ? Mathf.Max(20f, separators[0].GetPreferredValues(orText).x + 6f)
                : 0f;
            const float extraScale = 1f;
            // Shrinks uniformly when the natural width overflows the row, and never grows.
            // Example: row width 200, card width 60, three alternatives plus a station, separator
            // 20: 60*4 + 20*2 + 2 = 282, so scale = 200/282 ≈ 0.71.
            float scale = Mathf.Min(extraScale, source.rect.width / (
                cardWidth * visibleCount + separatorWidth * Mathf.Max(0, count - 1)
                + (station ? 2f : 0f)));
            float x = 0f;
            for (int i = 0; i < cards.Count; ++i)
            {
                Card card = cards[i];
                card.Rect.gameObject.SetActive(i < visibleCount);
                if (i >= visibleCount)
                {
                    continue;
                }
                card.Rect.localScale = Vector3.one * scale;
                card.Rect.anchoredPosition = new Vector2(x, 0f);
                if (i < count)
                {
                    // Moves the selected row to the front and shifts the rows before it one place
                    // right. Example with Selected 2 and four rows: positions 0 to 3 show rows 2,
                    // 0, 1, 3. With nothing selected, the rows keep their order.
                    int row = cost.Selected < 0 || i > cost.Selected ? i
                        : i == 0 ? cost.Selected
                        : i - 1;
                    TerrainAlternativeCost.Candidate entry = cost.Rows[row];
                    ItemDrop.ItemData item = entry.Bill[0].m_resItem.m_itemData;
                    card.Icon.sprite = item.GetIcon();
                    card.Icon.color = Color.white;
                    card.Name.text = Localization.instance.Localize(entry.Name);
                    card.Tip.m_text = card.Name.text;
                    card.Amount.SetText("{0}/{1}", entry.Stock, entry.Needed);
                    // Red marks an alternative the player cannot cover, unless building is free.
                    card.Amount.color = !free && entry.Stock < entry.Needed
                        ? Color.red : Color.white;
                }
                else
                {
                    UpdateStation(card);
                }
                x += cardWidth * scale;
                // A separator follows every alternative except the last. Cards after that get a
                // 2-unit gap, which the width formula counts only when a station card follows.
                if (i < count - 1)
                {
                    TMP_Text separator = separators[i];
                    separator.gameObject.SetActive(true);
                    separator.text = orText;
                    separator.rectTransform.sizeDelta = new Vector2(separatorWidth, 32f);
                    separator.rectTransform.localScale = Vector3.one * scale;
                    separator.rectTransform.anchoredPosition = new Vector2(x, 0f);
                    x += separatorWidth * scale;
                }
                else
                {
                    x += 2f * scale;
                }
            }
            // Hides separators left over from a longer earlier list. Starting at count - 1 skips
            // the ones just placed.
            for (int i = count - 1; i < separators.Count; ++i)
            {
                separators[i].gameObject.SetActive(false);
            }
            // The highlight frame is built once inside the first card, which the reordering above
            // makes the selected alternative.
            if (!frame)
            {
                frame = new GameObject("Selected cost", typeof(RectTransform)).transform
                    as RectTransform;
                frame.SetParent(cards[0].Rect, false);
                frame.anchorMin = Vector2.zero;
                frame.anchorMax = Vector2.one;
                frame.offsetMin = frame.offsetMax = Vector2.zero;
                Edge(Vector2.zero, Vector2.up, new Vector2(2f, 0f));
                Edge(Vector2.right, Vector2.one, new Vector2(2f, 0f));
                Edge(Vector2.zero, Vector2.right, new Vector2(0f, 2f));
                Edge(Vector2.up, Vector2.one, new Vector2(0f, 2f));
            }
            // The frame shows only when an alternative is selected and costs are actually paid.
            frame.gameObject.SetActive(cost.Selected >= 0 && !free);
        }

        private void UpdateStation(Card card)
        {
            Card source = nativeStation;
            card.Icon.sprite = source.Icon.sprite;
            card.Icon.color = source.Icon.color;
            card.Name.text = source.Name.text;
            card.Tip.m_text = source.Tip.m_text;
            card.Amount.text = source.Amount.text;
            card.Amount.color = source.Amount.color;
        }

        /// <summary>
        /// Adds one 2-unit strip along a side of the frame. min and max anchor it to that side, and
        /// the pivot at the side's midpoint with a zero position keeps it inside the card.
        /// thickness widens it across the side only.
        /// </summary>
        private void Edge(Vector2 min, Vector2 max, Vector2 thickness)
        {
            Image edge = new GameObject("Edge", typeof(RectTransform), typeof(Image))
                .GetComponent<Image>();
            edge.raycastTarget = false;
            edge.color = new Color32(255, 195, 65, 255);
            RectTransform rect = edge.rectTransform;
            rect.SetParent(frame, false);
            rect.anchorMin = min;
            rect.anchorMax = max;
            rect.pivot = (min + max) * 0.5f;
            rect.sizeDelta = thickness;
            rect.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Does nothing while already hidden, so the saved native values are never restored twice.
        /// </summary>
        private void Hide()
        {
            if (!visible)
            {
                return;
            }
            if (native)
            {
                native.alpha = nativeAlpha;
                native.blocksRaycasts = nativeRaycasts;
            }
            visible = false;
            displayed = null;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Restores the native row if it was still hidden, and removes the CanvasGroup only when
        /// this class added it.
        /// </summary>
        private void OnDestroy()
        {
            if (visible && native)
            {
                native.alpha = nativeAlpha;
                native.blocksRaycasts = nativeRaycasts;
            }
            if (addedGroup && native)
            {
                Destroy(native);
            }
        }

        /// <summary>
        /// Calling Hide before destroying the strip puts the native row back first.
        /// </summary>
        internal static void Clear()
        {
            if (instance)
            {
                instance.Hide();
                Destroy(instance.gameObject);
            }
            instance = null;
        }

        /// <summary>
        /// Holds the parts of one requirement slot, found by the child names res_icon, res_name and
        /// res_amount. Used for both the clones and the native station slot.
        /// </summary>
        private sealed class Card
        {
            internal readonly RectTransform Rect;
            internal readonly Image Icon;
            internal readonly TMP_Text Name;
            internal readonly TMP_Text Amount;
            internal readonly UITooltip Tip;

            public Card(RectTransform rect)
            {
                Rect = rect;
                Icon = rect.Find("res_icon").GetComponent<Image>();
                Name = rect.Find("res_name").GetComponent<TMP_Text>();
                Amount = rect.Find("res_amount").GetComponent<TMP_Text>();
                Tip = rect.GetComponent<UITooltip>();
            }
        }
    }
}
