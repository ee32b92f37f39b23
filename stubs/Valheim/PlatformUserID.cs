// Stand-in for the game's Splatform.PlatformUserID: a player's id on a platform, written "Platform_id" (e.g. "Steam_7656...").
using System;

namespace Splatform
{
    public partial struct PlatformUserID
    {
        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platform, string userID)
        {
            m_platform = platform;
            m_userID = userID;
        }

        public bool IsValid => !string.IsNullOrEmpty(m_platform) && !string.IsNullOrEmpty(m_userID);

        public static bool TryParse(string text, out PlatformUserID id)
        {
            id = default;
            int at = text == null ? -1 : text.IndexOf('_');
            if (at <= 0 || at == text.Length - 1) return false;
            id = new PlatformUserID(text.Substring(0, at), text.Substring(at + 1));
            return true;
        }

        public override string ToString() => IsValid ? m_platform + "_" + m_userID : "";
    }
}
