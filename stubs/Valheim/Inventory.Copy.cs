// Stand-in for the game's Inventory as each creature's own: a copied creature (Object.Instantiate) gets a copy of its
// prefab's inventory, never the prefab's inventory itself.
using System;

[Serializable]
public partial class Inventory { }
