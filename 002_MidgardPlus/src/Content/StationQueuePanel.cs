// MidgardPlus: Content/StationQueuePanel.cs
// The station's queue page. Each row can be raised, lowered, resized or
// removed; the add row picks one of the station's inputs and an amount. Hold
// shift to step amounts by ten. Closes by itself past Reach metres.

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using UGUI = UnityEngine.UI.Image;

#nullable enable
namespace MidgardPlus.Content
{
  // The queue page, built as a wood panel on Jotunn's front canvas.
  internal static class StationQueuePanel
  {
    private const float Width    = 640f;
    private const float RowHeight = 40f;
    private const float Reach    = 5f;    // metres from the station before it shuts
    private const float Reread   = 0.5f;  // seconds between looks at the zdo

    private static GameObject? _panel;
    private static Component? _station;
    private static ZNetView? _view;
    /// <summary>
    /// The queue text the page was last built from; Tick compares the zdo against it to decide
    /// whether to rebuild.
    /// </summary>
    private static string? _seen;
    private static bool  _seenPaused;
    /// <summary>
    /// -1 means nothing has been read yet; Build always overwrites it before Tick can compare.
    /// </summary>
    private static int   _seenDone = -1;
    private static float _rereadAt;
    /// <summary>
    /// Close does not reset this, so the chosen amount carries over to the next station opened. The
    /// add row's buttons keep it within 1..999.
    /// </summary>
    private static int   _amount = 10;    // how much one click adds
    /// <summary>
    /// Open resets this to 0. The arrow buttons may push it below zero or past the end, and Build
    /// wraps it back into range.
    /// </summary>
    private static int   _pick;           // which input the add row shows

    internal static bool IsOpen => _panel != null;

    // Open for one station, or leave the page shut when there is no station or
    // link, the game runs headless, or there is no front GUI to build on.
    internal static void Open(Component station, ZNetView view)
    {
      if (station == null || view == null || !view.IsValid()) return;
      if (GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null) return;
      // Closing first destroys any earlier page and releases its input block. Build then sees a
      // null panel and creates a fresh one.
      Close();
      _station = station;
      _view    = view;
      _pick    = 0;
      Build();
    }

    // Take the page away, give movement back, forget everything. Safe when the
    // page is not up at all.
    internal static void Close()
    {
      // Input is unblocked only when a panel existed, matching the single BlockInput(true) in
      // Build, so a repeated Close never unblocks twice.
      if (_panel != null) { UnityEngine.Object.Destroy(_panel); _panel = null; GUIManager.BlockInput(false); }
      _station = null;
      _view    = null;
      _seen    = null;
      _seenDone = -1;
    }

    // Run each frame: close the page when the player is gone or dead, queues
    // are off, the station is gone or out of reach - and rebuild it whenever
    // the listing, progress or pause state changed under it.
    internal static void Tick()
    {
      if (_panel == null) return;
      Player? player = Player.m_localPlayer;
      if (player == null || player.IsDead()) { Close(); return; }
      if (!StationQueue.On || _station == null || _view == null || !_view.IsValid()
          || Vector3.Distance(player.transform.position, _station.transform.position) > Reach)
      {
        Close();
        return;
      }
      // The distance and death checks above run every frame; only the zdo comparison is throttled.
      // Unscaled time keeps the throttle moving while game time is scaled.
      if (Time.unscaledTime < _rereadAt) return;
      _rereadAt = Time.unscaledTime + Reread;
      ZDO zdo = _view.GetZDO();
      // Any change to the stored listing, done count or pause flag triggers a full rebuild, for
      // example when another player edits the same station.
      if (zdo.GetString("MP_StationQueue", "") != _seen
          || zdo.GetInt("MP_StationQueueDone", 0) != _seenDone
          || StationPause.Paused(_view) != _seenPaused)
        Build();
    }

    // Build from the zdo. Closes when the station has gone.
    private static void Build()
    {
      if (_view == null || !_view.IsValid() || _station == null) { Close(); return; }
      ZDO zdo = _view.GetZDO();
      _seen     = zdo.GetString("MP_StationQueue", "");
      _seenDone = zdo.GetInt("MP_StationQueueDone", 0);
      _seenPaused = StationPause.Paused(_view);
      // Pushing the next look forward stops Tick from re-reading straight after a rebuild.
      _rereadAt = Time.unscaledTime + Reread;

      List<ItemDrop> inputs = StationQueue.Inputs(_station);
      StationQueue.Plan? plan = StationQueue.Read(_view);
      int lines = plan?.Lines.Count ?? 0;
      // 320 pixels cover the title, status line, add row, toggles and hint. Each line adds one row
      // height, with a minimum of one row for the empty message; 3 lines give 320 + 120 = 440.
      float height = 320f + RowHeight * Mathf.Max(1, lines);

      GUIManager ui = GUIManager.Instance;
      // The first build creates the panel and blocks input. Later builds reuse the same panel,
      // destroying its children and resizing it, so the input block is taken once.
      if (_panel == null)
      {
        Vector2 pivot = new(0.5f, 0.5f);
        _panel = ui.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
          pivot, pivot, Vector2.zero, Width, height, false);
        PanelScale.Attach((RectTransform)_panel.transform, new Vector2(Width, height));
        PanelScale.KeepOnScreen((RectTransform)_panel.transform);
        GUIManager.BlockInput(true);
      }
      else
      {
        for (int i = _panel.transform.childCount - 1; i >= 0; i--)
          UnityEngine.Object.Destroy(_panel.transform.GetChild(i).gameObject);
        ((RectTransform)_panel.transform).sizeDelta = new Vector2(Width, height);
      }

      Write(Loc.T("squeue_title", StationName()),
        new Vector2(0f, -40f), Width - 40f, 30, ui.NorseBold, ui.ValheimOrange, TextAnchor.MiddleCenter);
      Write(NowText(), new Vector2(0f, -82f), Width - 60f, 18, ui.AveriaSerif, ui.ValheimBeige, TextAnchor.MiddleCenter);

      // Rows start below the title (-40) and status (-82). Row i sits at -122 - 40·i, so the third
      // row is at -202.
      float y = -122f;
      if (lines == 0)
        Write(Loc.T("squeue_empty"), new Vector2(0f, y), Width - 60f, 17, ui.AveriaSerif, ui.ValheimBeige, TextAnchor.MiddleCenter);
      for (int i = 0; i < lines; i++)
      {
        StationQueue.Line row = plan!.Lines[i];
        ItemDrop? input = StationQueue.InputFor(_station, row.Prefab);
        // A prefab with no matching input on this station shows its raw name in grey.
        string name = input != null ? StationQueue.Name(input) : row.Prefab;
        // A C# for loop shares one variable across iterations. Without this copy, every button's
        // lambda would see the final value of i.
        int index = i;
        Icon(input, new Vector2(-292f, y - i * RowHeight));
        Write((i + 1).ToString() + ". " + name, new Vector2(-142f, y - i * RowHeight), 260f, 18, ui.AveriaSerif,
          input != null ? ui.ValheimBeige : Color.gray, TextAnchor.MiddleLeft);
        Write(row.Amount.ToString(), new Vector2(18f, y - i * RowHeight), 60f, 18,
          ui.AveriaSerif, ui.ValheimBeige, TextAnchor.MiddleCenter);
        Press("-", new Vector2(70f, y - i * RowHeight), RowHeight, () => Change(index, -Step()));
        Press("+", new Vector2(114f, y - i * RowHeight), RowHeight, () => Change(index, Step()));
        Press(Loc.T("squeue_up"), new Vector2(170f, y - i * RowHeight), 60f, () => Move(index, -1));
        Press(Loc.T("squeue_down"), new Vector2(234f, y - i * RowHeight), 60f, () => Move(index, 1));
        Press("X", new Vector2(288f, y - i * RowHeight), RowHeight, () => Remove(index));
      }

      // This moves below the rows plus a 14-pixel gap. With 2 lines: -122 - 80 - 14 = -216.
      y -= RowHeight * Mathf.Max(1, lines) + 14f;
      if (inputs.Count > 0)
      {
        // C# % keeps the sign of the left side, hence the double modulo. With 3 inputs and _pick
        // -1: (-1 % 3 + 3) % 3 = 2, the last input.
        _pick = ((_pick % inputs.Count) + inputs.Count) % inputs.Count;
        ItemDrop pick = inputs[_pick];
        Write(Loc.T("squeue_add_label"), new Vector2(-262f, y), 80f, 18, ui.AveriaSerif, ui.ValheimOrange, TextAnchor.MiddleLeft);
        // The arrow only shifts the index; the rebuild wraps it and redraws the shown input.
        Press("<", new Vector2(-196f, y), RowHeight, () => { _pick--; Build(); });
        Icon(pick, new Vector2(-152f, y));
        Write(StationQueue.Name(pick), new Vector2(-62f, y), 140f, 17, ui.AveriaSerif, ui.ValheimBeige, TextAnchor.MiddleLeft);
        Press(">", new Vector2(28f, y), RowHeight, () => { _pick++; Build(); });
        Press("-", new Vector2(76f, y), RowHeight, () =>
        {
          // Step is read at click time, so shift jumps by ten. With 5 and shift held, 5 - 10 is
          // clamped up to 1.
          _amount = Mathf.Clamp(_amount - Step(), 1, 999);
          Build();
        });
        Write(_amount.ToString(), new Vector2(124f, y), 50f, 18, ui.AveriaSerif, ui.ValheimBeige, TextAnchor.MiddleCenter);
        Press("+", new Vector2(172f, y), RowHeight, () =>
        {
          _amount = Mathf.Clamp(_amount + Step(), 1, 999);
          Build();
        });
        // The lambda captures the input shown when the row was built, together with _amount as it
        // stands at click time.
        Press(Loc.T("squeue_add"), new Vector2(252f, y), 100f, () => AddLine(pick));
      }

      y -= 52f;
      // With no plan stored, repeat shows as off.
      bool repeat = plan?.Repeat ?? false;
      Press(Loc.T("squeue_repeat", OnOff(repeat)), new Vector2(-150f, y), 280f, ToggleRepeat);
      Press(Loc.T("squeue_pause", OnOff(_seenPaused)), new Vector2(150f, y), 280f, TogglePause);
      y -= 48f;
      Press(Loc.T("squeue_clear"), new Vector2(-150f, y), 280f, ClearQueue);
      Press(Loc.T("squeue_close"), new Vector2(150f, y), 280f, Close);

      Write(Loc.T("squeue_shift_hint"), new Vector2(0f, y - RowHeight), Width - 40f, 14,
        ui.AveriaSerif, Color.gray, TextAnchor.MiddleCenter);
      ControllerUi.Focus(_panel);
    }

    private static string StationName()
    {
      // The Piece is looked up on the station itself, then on its parents. With none found, the
      // station's GameObject name is used, and it is localized only when Localization exists.
      Piece? piece = _station != null ? _station.GetComponent<Piece>() ?? _station.GetComponentInParent<Piece>() : null;
      string name = piece != null ? piece.m_name : _station != null ? _station.name : "";
      return Localization.instance == null ? name : Localization.instance.Localize(name);
    }

    private static string NowText()
    {
      if (!StationQueue.Find(_view!, _station, out StationQueue.Head head)) return Loc.T("squeue_now_none");
      if (head.Finished) return Loc.T("squeue_now_done");
      // Done is capped for display, so 12 made of 10 reads as 10 of 10.
      return Loc.T("squeue_now", StationQueue.Name(head.Input), Mathf.Min(head.Done, head.Amount), head.Amount);
    }

    private static string OnOff(bool on) => Loc.T(on ? "squeue_on" : "squeue_off");
    private static int Step() => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 10 : 1;

    /// <summary>
    /// Every queue edit goes through here. It checks private-area access, passes the change to
    /// StationQueue.Edit, and shows the busy message when Edit returns false. Only a successful
    /// edit rebuilds the page.
    /// </summary>
    private static void Apply(Func<StationQueue.Plan, StationQueue.Plan?> change)
    {
      if (_view == null || _station == null) return;
      if (!PrivateArea.CheckAccess(_station.transform.position, 0f, true))
      {
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_privatezone");
        return;  // no edits inside a private area the player has no access to
      }
      if (!StationQueue.Edit(_view, _station, change))
      {
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T("squeue_busy"));
        return;
      }
      Build();
    }

    // A full list shows a message instead of taking the line.
    private static void AddLine(ItemDrop input)
    {
      Apply(plan =>
      {
        // Eight is the line limit. The unchanged plan is still handed back to Edit.
        if (plan.Lines.Count >= 8)
        {
          Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
            Loc.T("squeue_full", 8));
          return plan;
        }
        plan.Lines.Add(new StationQueue.Line
        {
          Prefab   = input.gameObject.name,
          Amount   = _amount,
        });
        return plan;
      });
    }

    private static void Change(int index, int by)
    {
      Apply(plan =>
      {
        if (index >= 0 && index < plan.Lines.Count)
        {
          // The amount stays within 1..999: 995 + 10 gives 999, and 3 - 10 gives 1.
          plan.Lines[index].Amount = Mathf.Clamp(plan.Lines[index].Amount + by, 1, 999);
        }
        return plan;
      });
    }

    private static void Move(int index, int by)
    {
      Apply(plan =>
      {
        int to = index + by;
        // The line swaps with its neighbour. Raising the top line or lowering the bottom one puts
        // the target out of range, so nothing moves.
        if (index >= 0 && index < plan.Lines.Count && to >= 0 && to < plan.Lines.Count)
        {
          StationQueue.Line held = plan.Lines[index];
          plan.Lines[index] = plan.Lines[to];
          plan.Lines[to] = held;
        }
        return plan;
      });
    }

    private static void Remove(int index)
    {
      Apply(plan =>
      {
        if (index >= 0 && index < plan.Lines.Count) plan.Lines.RemoveAt(index);
        // Removing the last line returns null, the same result ClearQueue hands to Edit.
        return plan.Lines.Count == 0 ? null : plan;
      });
    }

    private static void ToggleRepeat() => Apply(plan => { plan.Repeat = !plan.Repeat; return plan; });

    private static void ClearQueue()
    {
      Apply(_ => null);
      Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T("squeue_cleared"));
    }

    // Flip the station's pause flag. Refused inside a private area the player
    // has no access to, and when ownership of the station can't be taken.
    private static void TogglePause()
    {
      if (_view == null || _station == null) return;
      if (!PrivateArea.CheckAccess(_station.transform.position, 0f, true)) return;
      // If claiming does not make this client the owner at once, the toggle does nothing and shows
      // no message, unlike the edits in Apply.
      if (!_view.IsOwner()) _view.ClaimOwnership();
      if (!_view.IsOwner()) return;
      bool now = !StationPause.Paused(_view);
      _view.GetZDO().Set("MP_StationPaused", now);
      Build();
    }

    // A text child anchored to the panel's top centre.
    private static void Write(string text, Vector2 position, float width, int size, Font font, Color colour, TextAnchor anchor)
    {
      GUIManager ui = GUIManager.Instance;
      Vector2 topCentre = new(0.5f, 1f);
      // Top-centre anchors and pivot make positions offsets down from the panel's top edge, which
      // is why every y is negative. Each label is given a 36-pixel box.
      GameObject label = ui.CreateText(text, _panel!.transform, topCentre, topCentre, position,
        font, size, colour, true, Color.black, width, 36f, false);
      Text? labelText = label != null ? label.GetComponent<Text>() : null;
      if (labelText != null)
      {
        labelText.alignment = anchor;
        // Long text wraps within the given width and is cut off vertically rather than spilling
        // past the 36-pixel box.
        labelText.horizontalOverflow = HorizontalWrapMode.Wrap;
        labelText.verticalOverflow = VerticalWrapMode.Truncate;
      }
    }

    // The item's own icon as a 32x32 image, skipped when it has none.
    private static void Icon(ItemDrop? input, Vector2 position)
    {
      Sprite? icon = null;
      // Any exception from GetIcon is treated the same as having no icon.
      try { icon = input?.m_itemData?.GetIcon(); } catch (Exception) { icon = null; }
      if (icon == null) return;
      // The icon copies the panel's layer so it renders with the rest of the page.
      GameObject frame = new("Icon", typeof(RectTransform)) { layer = _panel!.layer };
      RectTransform rect = (RectTransform)frame.transform;
      rect.SetParent(_panel.transform, false);
      rect.anchorMin = new Vector2(0.5f, 1f);
      rect.anchorMax = new Vector2(0.5f, 1f);
      rect.pivot     = new Vector2(0.5f, 0.5f);
      rect.anchoredPosition = position;
      rect.sizeDelta = new Vector2(32f, 32f);
      UGUI image = frame.AddComponent<UGUI>();
      image.sprite = icon;
      image.preserveAspect = true;
      // The image ignores raycasts, so it never takes clicks meant for nearby buttons.
      image.raycastTarget = false;
    }

    private static void Press(string text, Vector2 position, float width, Action click)
    {
      GUIManager ui = GUIManager.Instance;
      Vector2 topCentre = new(0.5f, 1f);
      GameObject button = ui.CreateButton(text, _panel!.transform, topCentre, topCentre, position, width, 34f);
      Button? wired = button != null ? button.GetComponent<Button>() : null;
      if (wired != null) wired.onClick.AddListener(() => click());  // listen, never replace
    }
  }
}
