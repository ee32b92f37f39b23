// Stand-in for the game's hoverable objects: the kinds that give the crosshair a hover text of their own.
public partial class ItemDrop : Hoverable { }
public partial class Pickable : Hoverable { }
public partial class Container : Hoverable { }
public partial class CraftingStation : Hoverable { }
public partial class Fermenter : Hoverable { }
public partial class Plant : Hoverable { }
public partial class Tameable : Hoverable { }
public partial class PrivateArea : Hoverable { }
