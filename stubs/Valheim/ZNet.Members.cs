// Stand-in for the game's ZNet: more of its members, as the mods call them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNet
{
    public List<ZDO> GetAllCharacterZDOS() { return new List<ZDO>(); }
    public void Kick(object p0) {  }
    public ZDOID LocalPlayerCharacterID;
    public void SaveWorldAndPlayerProfiles() {  }
    public void SetNetTime(object target) {  }
    public static World World;
}
