// Stand-in for the Unity engine's QueryTriggerInteraction: QueryTriggerInteraction, with the members the mods call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
}
