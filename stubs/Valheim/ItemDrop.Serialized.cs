// Stand-in for the game's item data as Unity serialises it: ItemData and SharedData are [Serializable], so a copy of
// an item prefab (Instantiate) holds its own data rather than its original's.
using System;

public partial class ItemDrop
{
    [Serializable]
    public partial class ItemData
    {
        [Serializable]
        public partial class SharedData { }
    }
}
