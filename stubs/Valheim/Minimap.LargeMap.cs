// Stand-in for the game's large map panel: the root the pin names are drawn under and the row of pin-filter
// buttons (each a button with its tooltip and a "selected" mark showing the filter), laid out left to right.
using UnityEngine;
using UnityEngine.UI;

public partial class Minimap
{
    /// <summary>Makes the large map's pin name root and its filter row: icons 0-4, death and boss, 40 apart.</summary>
    private void BuildLargeMap()
    {
        m_pinNameRootLarge = new GameObject("pinNameRootLarge", typeof(RectTransform)).GetComponent<RectTransform>();
        m_pinNameRootLarge.SetParent(transform, false);
        RectTransform row = new GameObject("PinFilters", typeof(RectTransform)).GetComponent<RectTransform>();
        row.SetParent(transform, false);
        string[] names = { "Icon0", "Icon1", "Icon2", "Icon3", "Icon4", "Death", "Boss" };
        Image[] marks = new Image[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            GameObject slot = new GameObject(names[i], typeof(RectTransform));
            RectTransform rect = slot.GetComponent<RectTransform>();
            rect.SetParent(row, false);
            rect.anchoredPosition = new Vector2(40f * i, 0f);
            slot.AddComponent<Image>();
            slot.AddComponent<Button>();
            slot.AddComponent<UITooltip>();
            GameObject mark = new GameObject("Selected", typeof(RectTransform));
            mark.transform.SetParent(rect, false);
            marks[i] = mark.AddComponent<Image>();
        }
        m_selectedIcon0 = marks[0];
        m_selectedIcon1 = marks[1];
        m_selectedIcon2 = marks[2];
        m_selectedIcon3 = marks[3];
        m_selectedIcon4 = marks[4];
        m_selectedIconDeath = marks[5];
        m_selectedIconBoss = marks[6];
    }
}
