using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// What companions say ("Companion talk"): a remark over the companion's head, at most one every
    /// few seconds each. The last remark is kept on the companion's ZDO (MP_Said) for every peer.
    /// </summary>
    internal static partial class CompanionVoice
    {
        internal static Synced<bool> Talk;
        internal const string SaidKey = "MP_Said";
        private const float Gap = 4f;

        private static readonly System.Collections.Generic.Dictionary<int, float> NextAt = new System.Collections.Generic.Dictionary<int, float>();

        public static void Remark(Character character, string text)
        {
            if (character == null || string.IsNullOrEmpty(text) || Talk == null || !Talk.Value)
            {
                return;
            }
            int id = character.GetInstanceID();
            if (NextAt.TryGetValue(id, out float at) && Time.time < at)
            {
                return;
            }
            NextAt[id] = Time.time + Gap;
            ZNetView view = character.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner())
            {
                view.GetZDO().Set(SaidKey, text);
            }
            Plugin.Detail(character.m_name + " says: " + text);
        }

        /// <summary>A battle cry.</summary>
        public static void Battle(Character self)
        {
            Remark(self, Loc.T("compa_say_battle"));
        }

        public static void Tick()
        {
            if (NextAt.Count > 512)
            {
                NextAt.Clear();
            }
        }
    }
}
