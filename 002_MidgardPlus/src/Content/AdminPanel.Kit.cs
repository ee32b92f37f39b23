using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MidgardPlus.Content;

// The panel's small uGUI kit: buttons, fields, scroll lists, sliders, rows and notes, built in the
// same way as Label, Fill and Sized. The sprites the kit draws with are plain placeholders, as the
// part ships no art of its own.
internal static partial class AdminPanel
{
    internal const float ModsWidth = 260f;
    internal const float BoardCellWidth = 96f;

    internal static Sprite Round => _round ??= Blank("Round");
    internal static Sprite RingSprite => _ring ??= Blank("Ring");
    internal static Sprite Hairline => _hairline ??= Blank("Hairline");
    private static Sprite Grip => _grip ??= Blank("Grip");

    internal static Font BodyFont => _bodyFont ??= GUIManager.Instance.AveriaSerif;
    internal static Font HeadFont => _headFont ??= GUIManager.Instance.NorseBold;

    private static Sprite Blank(string name)
    {
        var texture = new Texture2D(4, 4);
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        sprite.name = "MidgardPlus" + name;
        return sprite;
    }

    // A face with a label and a ring; lit (gold) while active. The last flag makes the label small,
    // for headers that sit in a row of narrow cells.
    internal static Button MakeButton(Transform parent, string text, bool active, UnityAction action = null, bool small = false)
    {
        var shell = NewRect("Button", parent);
        var back = Fill(shell.gameObject, Round, active ? Gold : Card);
        var button = shell.gameObject.AddComponent<Button>();
        button.targetGraphic = back;
        var colours = button.colors;
        colours.highlightedColor = GoldLit;
        colours.pressedColor = GoldPressed;
        colours.selectedColor = GoldLit;
        button.colors = colours;

        var ring = NewRect("Ring", shell);
        Stretch(ring, 0f, 0f, 0f, 0f);
        var ringImage = Fill(ring.gameObject, RingSprite, Edge);
        ringImage.raycastTarget = false;

        var label = Label(shell, text, small ? 13 : 15, active ? Dark : TextColor, TextAnchor.MiddleCenter);
        Stretch(label.rectTransform, 8f, 2f, 8f, 2f);

        var look = shell.gameObject.AddComponent<Look>();
        look.Label = label;
        look.Ring = ringImage;
        look.Active = active;
        look.Paint();
        if (action != null)
        {
            button.onClick.AddListener(action);
        }
        return button;
    }

    // A text field; onSelect runs when it takes focus (the settings rows show their description).
    internal static InputField CreateInputField(Transform parent, string placeholder, InputField.ContentType type, string value, Action onSelect = null)
    {
        var shell = NewRect("Input", parent);
        var back = Fill(shell.gameObject, Round, Deep);
        var ring = NewRect("Ring", shell);
        Stretch(ring, 0f, 0f, 0f, 0f);
        var ringImage = Fill(ring.gameObject, RingSprite, Edge);
        ringImage.raycastTarget = false;

        var hint = Label(shell, placeholder, 14, Muted);
        Stretch(hint.rectTransform, 10f, 2f, 10f, 2f);
        hint.fontStyle = FontStyle.Italic;
        var shown = Label(shell, "", 15, TextColor);
        Stretch(shown.rectTransform, 10f, 2f, 10f, 2f);
        shown.supportRichText = false;

        var field = shell.gameObject.AddComponent<InputField>();
        field.targetGraphic = back;
        field.textComponent = shown;
        field.placeholder = hint;
        field.contentType = type;
        field.text = value ?? "";

        var focus = shell.gameObject.AddComponent<Focus>();
        focus.Ring = ringImage;
        focus.Selected = onSelect;
        shell.gameObject.AddComponent<CaretEnd>();
        return field;
    }

    // A vertical list that scrolls: the ScrollRect (with its backing Image) is the viewport, and the
    // returned content stacks its children top down.
    internal static RectTransform MakeScroll(Transform parent, out ScrollRect scroll)
    {
        var view = NewRect("Scroll", parent);
        Stretch(view, 0f, 0f, 0f, 0f);
        view.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.18f);
        scroll = view.gameObject.AddComponent<ScrollRect>();

        var content = NewRect("Content", view);
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.offsetMin = Vector2.zero;
        content.offsetMax = Vector2.zero;
        var stack = content.gameObject.AddComponent<VerticalLayoutGroup>();
        stack.padding = new RectOffset(8, 8, 8, 8);
        stack.spacing = 6f;
        stack.childControlWidth = true;
        stack.childControlHeight = true;
        stack.childForceExpandWidth = true;
        stack.childForceExpandHeight = false;
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        scroll.content = content;
        scroll.viewport = view;
        scroll.inertia = true;
        scroll.scrollSensitivity = 30f;
        scroll.verticalNormalizedPosition = 1f;
        return content;
    }

    internal static Slider MakeSlider(Transform parent, float min, float max, bool whole, float value)
    {
        var shell = NewRect("Slider", parent);
        var track = NewRect("Track", shell);
        track.anchorMin = new Vector2(0f, 0.4f);
        track.anchorMax = new Vector2(1f, 0.6f);
        track.offsetMin = Vector2.zero;
        track.offsetMax = Vector2.zero;
        Fill(track.gameObject, Round, Deep).raycastTarget = false;
        var slider = shell.gameObject.AddComponent<Slider>();
        slider.minValue = min;
        slider.maxValue = max;
        slider.wholeNumbers = whole;
        slider.SetValueWithoutNotify(value);
        shell.gameObject.AddComponent<LayoutElement>();
        return slider;
    }

    // A row of cells side by side, its height fixed.
    internal static RectTransform Row(Transform parent, float height)
    {
        var row = NewRect("Row", parent);
        var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = 8f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = true;
        layout.childAlignment = TextAnchor.MiddleLeft;
        Sized(row, -1f, height, 1f);
        return row;
    }

    // A row on a card, padded, for one line of a list.
    internal static RectTransform CardRow(Transform parent, float height)
    {
        var row = Row(parent, height);
        Fill(row.gameObject, Round, Card);
        row.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset(14, 8, 4, 4);
        return row;
    }

    internal static void Note(Transform parent, string text)
    {
        var note = Label(parent, text, 15, Muted);
        Sized(note, -1f, -1f, 1f);
    }

    internal static void Header(Transform parent, string text)
    {
        var head = Label(parent, text, 20, Gold, TextAnchor.MiddleLeft, true);
        Sized(head, -1f, 32f, 1f);
    }

    internal static void Spacer(Transform parent)
    {
        var gap = NewRect("Spacer", parent);
        Sized(gap, 0f, -1f, 1f);
    }

    // Every child goes at once. They are taken off the parent as well as destroyed, so the list
    // counts only what is drawn next, even before the end of the frame.
    internal static void Clear(RectTransform parent)
    {
        if (parent == null)
        {
            return;
        }
        var children = new List<Transform>();
        foreach (Transform child in parent)
        {
            children.Add(child);
        }
        foreach (var child in children)
        {
            child.SetParent(null, false);
            UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    internal static void SetActive(Button button, bool active)
    {
        if (button == null)
        {
            return;
        }
        var look = button.GetComponent<Look>();
        if (look != null)
        {
            look.Active = active;
            look.Paint();
        }
        var back = button.targetGraphic as Image;
        if (back != null)
        {
            back.color = active ? Gold : Card;
        }
    }

    internal static void SetText(Button button, string text)
    {
        var look = button != null ? button.GetComponent<Look>() : null;
        if (look != null && look.Label != null)
        {
            look.Label.text = text ?? "";
        }
    }

    // Lets a cell give up width down to minWidth before the row has to wrap.
    internal static void Squeeze(Component target, float minWidth)
    {
        var element = target.GetComponent<LayoutElement>() ?? target.gameObject.AddComponent<LayoutElement>();
        element.minWidth = minWidth;
    }

    internal static Button Chip(Transform parent, string text, bool active, float width)
    {
        var chip = MakeButton(parent, text, active, null, true);
        Sized(chip, width, 30f, 0f);
        return chip;
    }

    // A caption that shrinks its letters rather than wrap inside its fixed width.
    internal static void FitLabel(Transform parent, string text, float width)
    {
        var label = Label(parent, text, 14, Muted, TextAnchor.MiddleRight);
        label.resizeTextForBestFit = true;
        label.resizeTextMinSize = 10;
        label.resizeTextMaxSize = 14;
        Sized(label, width, -1f, 0f);
    }

    // A list row with an icon, the name (width wide) and a small second line.
    internal static Button IconRow(Transform parent, string label, string sub, Sprite icon, bool active, UnityAction action, float width)
    {
        var button = MakeButton(parent, "", active, action);
        Sized(button, -1f, 40f, 1f);
        var look = button.GetComponent<Look>();
        var row = button.gameObject.AddComponent<HorizontalLayoutGroup>();
        row.padding = new RectOffset(8, 8, 2, 2);
        row.spacing = 10f;
        row.childControlWidth = true;
        row.childControlHeight = true;
        row.childForceExpandWidth = false;
        row.childForceExpandHeight = true;
        row.childAlignment = TextAnchor.MiddleLeft;
        look.Label.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        look.Label.text = "";

        var image = NewRect("Icon", button.transform).gameObject.AddComponent<Image>();
        image.sprite = icon;
        image.preserveAspect = true;
        image.raycastTarget = false;
        image.color = icon != null ? Color.white : new Color(0f, 0f, 0f, 0f);
        Sized(image, 32f, 32f, 0f);

        var name = Label(button.transform, label, 15, active ? Dark : TextColor);
        Sized(name, width, -1f, 0f);
        var second = Label(button.transform, sub, 13, active ? Dark : Muted);
        Sized(second, 0f, -1f, 1f);
        look.Label = name;
        look.Sub = second;
        look.Paint();
        return button;
    }

    // A card with a gold title and a wrapped body, for the guide.
    internal static void GuideCard(Transform parent, string title, string body)
    {
        var card = NewRect("Guide", parent);
        Fill(card.gameObject, Round, Card);
        var stack = card.gameObject.AddComponent<VerticalLayoutGroup>();
        stack.padding = new RectOffset(14, 10, 8, 10);
        stack.spacing = 4f;
        stack.childControlWidth = true;
        stack.childControlHeight = true;
        stack.childForceExpandWidth = true;
        stack.childForceExpandHeight = false;
        Sized(card, -1f, -1f, 1f);
        Sized(Label(card, title, 20, Gold, TextAnchor.MiddleLeft, true), -1f, 28f, 1f);
        Sized(Label(card, body, 15, TextColor, TextAnchor.UpperLeft), -1f, -1f, 1f);
    }
}
