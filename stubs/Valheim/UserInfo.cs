// Stand-in for the game's UserInfo: UserInfo, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class UserInfo { }

public partial class UserInfo
{
    public static UserInfo GetLocalUser() {  return default; }
}

public partial class UserInfo
{
    public Splatform.PlatformUserID UserId;
}
