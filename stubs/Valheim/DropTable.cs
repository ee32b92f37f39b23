// Stand-in for the game's DropTable: DropTable, with the members the mods call.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class DropTable { }

public partial class DropTable
{
    public List<DropTable.DropData> m_drops = new List<DropTable.DropData>();
}
