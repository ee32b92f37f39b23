using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Content;

// The command palette, at the head of the Commands tab while a line is typed: what the line would
// run, the typed verbs that complete it (a press puts one in the line), and the buttons whose name or
// line holds it. The "Command search key" opens the tab with the line ready for typing.
internal static partial class AdminPanel
{
    private static IEnumerable<Command> AllCommands() => Groups.SelectMany(g => g.Value);

    // Every verb the tab knows: the buttons' first words, the typed verbs and the mod's own.
    private static IEnumerable<string> Verbs() =>
        AllCommands().Concat(OursTyped).Select(c => c.Text.Trim().StartsWith(OursWord + " ", StringComparison.Ordinal) ? c.Text.Trim() : FirstWord(c.Text))
            .Concat(GroupVerbs.Values.SelectMany(v => v))
            .Concat(OursWords.Select(w => OursWord + " " + w))
            .Distinct();

    private static void FillPalette()
    {
        string typed = (_commandLine ?? "").Trim();
        if (typed.Length == 0) return;
        var exact = AllCommands().FirstOrDefault(c => string.Equals(c.Text.Trim(), typed, StringComparison.OrdinalIgnoreCase));
        _usageText = Label(_content, exact != null ? Loc.T("palette_runs", Loc.T(exact.Label)) : Loc.T("palette_console", typed), 15, Muted);
        Sized(_usageText, -1f, -1f, 1f);

        var suggestions = Verbs().Where(v => v.StartsWith(typed, StringComparison.OrdinalIgnoreCase) && v.Length > typed.Length)
            .Take(SuggestionsShown).ToList();
        if (suggestions.Count > 0)
        {
            _suggestRow = Row(_content, 34f);
            foreach (string verb in suggestions)
                Sized(MakeButton(_suggestRow, verb, false, () =>
                {
                    if (_commandField == null) return;
                    _commandField.text = verb + " ";
                    _commandField.ActivateInputField();
                }, true), -1f, 34f, 1f);
        }

        var found = AllCommands().Where(c => Loc.T(c.Label).IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0
            || c.Text.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0).Take(FoundShown).ToList();
        Header(_content, Loc.T("palette_found", found.Count));
        CommandGrid(found);
    }
}
