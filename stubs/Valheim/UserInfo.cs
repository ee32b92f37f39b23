// Stand-in for the game's UserInfo: the local user and its platform id. The stand-in has no
// platform, so a machine's id is a Steam-style number worked out from the player's name (IdFor).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class UserInfo { }

public partial class UserInfo
{
    public static UserInfo GetLocalUser()
    {
        string name = Game.instance != null ? Game.instance.GetPlayerProfile().GetName() : "Stranger";
        return new UserInfo { UserId = IdFor(name) };
    }

    /// <summary>Stand-in: the platform id a player of this name has ("Steam_7656119..."), the same on every machine.</summary>
    public static Splatform.PlatformUserID IdFor(string playerName)
    {
        long number = 76561198000000000L + (uint)(playerName ?? "").GetStableHashCode() % 1000000000L;
        return new Splatform.PlatformUserID("Steam", number.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}

public partial class UserInfo
{
    public Splatform.PlatformUserID UserId;
}
