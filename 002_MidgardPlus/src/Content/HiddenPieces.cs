using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content
{
    [HarmonyPatch]
    internal static partial class HiddenPieces
    {
        public static Synced<bool> MoreOn;
        public static Synced<bool> NeedFinding;
        public static Synced<string> PieceList;

        /// <summary>The player's custom data key for the extra pieces found, by prefab name, split with commas.</summary>
        internal const string FoundKey = "MP_FoundPieces";

        private static readonly Action<Player> ShowPieces = SafeAccess.Call<Action<Player>>(typeof(Player), "UpdateAvailablePiecesList");

        // Each extra piece with the cost and station it had before it was put in the hammer, to put back.
        private static readonly Dictionary<Piece, (Piece.Requirement[] cost, CraftingStation station)> Added = new Dictionary<Piece, (Piece.Requirement[], CraftingStation)>();
        private static string _applied;
        private static bool _hooked;
        private static float _nextLook;

        private static PieceTable Hammer() => ObjectDB.instance?.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;

        internal static void Register()
        {
            if (!_hooked)
            {
                _hooked = true;
                ConfigSync.Changed += Apply;
            }
            _applied = null;
            Apply();
        }

        /// <summary>
        /// Puts the pieces of "Extra piece list" in the hammer: "prefab: Item amount, Item amount at station" (the
        /// workbench when no station is named). A prefab is taken when it is a building piece (a network prefab with a
        /// Piece) that drops no loot (no drops when destroyed, no chest) and the hammer does not hold already; "prefab: off" and entries it cannot read leave the piece out.
        /// </summary>
        internal static void Apply()
        {
            string text = PieceList?.Value ?? "";
            PieceTable hammer = Hammer();
            if (hammer == null || ZNetScene.instance == null || text == _applied) return;
            _applied = text;
            foreach (var was in Added)
            {
                hammer.m_pieces.Remove(was.Key.gameObject);
                was.Key.m_resources = was.Value.cost;
                was.Key.m_craftingStation = was.Value.station;
            }
            Added.Clear();
            foreach (string raw in text.Split(';'))
            {
                string entry = raw.Trim();
                int colon = entry.IndexOf(':');
                if (entry.Length == 0 || colon >= 0 && entry.Substring(colon + 1).Trim().Equals("off", StringComparison.OrdinalIgnoreCase)) continue;
                GameObject prefab = colon > 0 ? ZNetScene.instance.GetPrefab(entry.Substring(0, colon).Trim()) : null;
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null || prefab.GetComponent<DropOnDestroyed>() != null || prefab.GetComponentInChildren<Container>() != null)
                {
                    Plugin.Log.LogWarning("Extra piece list: '" + entry + "' names no building piece that drops no loot, so it is left out.");
                    continue;
                }
                if (hammer.m_pieces.Contains(prefab) || Added.ContainsKey(piece)) continue;
                if (!TryCost(entry.Substring(colon + 1), out Piece.Requirement[] cost, out CraftingStation station))
                {
                    Plugin.Log.LogWarning("Extra piece list: the cost in '" + entry + "' is not Item amount, Item amount at station, so the piece is left out.");
                    continue;
                }
                Added[piece] = (piece.m_resources, piece.m_craftingStation);
                piece.m_resources = cost;
                piece.m_craftingStation = station;
                hammer.m_pieces.Add(prefab);
            }
        }

        /// <summary>"Wood 4, BoneFragments 2 at piece_workbench": each item a known item with a whole amount, the station a known one.</summary>
        private static bool TryCost(string text, out Piece.Requirement[] cost, out CraftingStation station)
        {
            cost = null;
            int at = text.LastIndexOf(" at ", StringComparison.OrdinalIgnoreCase);
            string stationName = at >= 0 ? text.Substring(at + 4).Trim() : CraftingStations.Workbench;
            station = PrefabManager.Instance.GetPrefab(stationName)?.GetComponent<CraftingStation>();
            if (station == null) return false;
            List<Piece.Requirement> needs = new List<Piece.Requirement>();
            foreach (string part in (at >= 0 ? text.Substring(0, at) : text).Split(','))
            {
                string[] words = part.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                GameObject item = words.Length == 2 ? ObjectDB.instance.GetItemPrefab(words[0]) : null;
                if (item == null || !int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount) || amount < 1) return false;
                needs.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount, m_recover = true });
            }
            cost = needs.ToArray();
            return true;
        }

        private static HashSet<string> Found(Player player) =>
            new HashSet<string>((player.m_customData.TryGetValue(FoundKey, out string found) ? found : "").Split(',', StringSplitOptions.RemoveEmptyEntries));

        /// <summary>
        /// With "Hidden game pieces need finding first", every two seconds the extra pieces standing in the world (not
        /// built by a player) within 30 m of the local player are found: the character keeps them, and they show in
        /// the hammer from then on.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (NeedFinding == null || !NeedFinding.Value || Added.Count == 0 || player == null || Time.time < _nextLook) return;
            _nextLook = Time.time + 2f;
            HashSet<string> found = Found(player);
            HashSet<string> extra = new HashSet<string>(Added.Keys.Select(p => p.gameObject.name));
            List<Piece> seen = UnityEngine.Object.FindObjectsOfType<Piece>().Where(p => !p.IsPlacedByPlayer() && extra.Contains(Utils.GetPrefabName(p.gameObject))
                && !found.Contains(Utils.GetPrefabName(p.gameObject)) && Vector3.Distance(p.transform.position, player.transform.position) <= 30f).ToList();
            if (seen.Count == 0) return;
            foreach (Piece piece in seen)
            {
                if (!found.Add(Utils.GetPrefabName(piece.gameObject))) continue;
                player.Message(MessageHud.MessageType.Center, Loc.T("hidden_piece_found", Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name));
            }
            player.m_customData[FoundKey] = string.Join(",", found);
            ShowPieces?.Invoke(player);
        }

        /// <summary>While pieces need finding, the hammer leaves out the extra pieces the player has not found.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
        private static void OnlyFound(PieceTable __instance, Player player)
        {
            if (NeedFinding == null || !NeedFinding.Value || player == null || Added.Count == 0) return;
            HashSet<string> found = Found(player);
            __instance.m_availablePieces.RemoveAll(p => p != null && Added.ContainsKey(p) && !found.Contains(p.gameObject.name));
        }
    }
}
