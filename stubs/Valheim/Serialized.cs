// Stand-in for the game's data classes that Unity serializes with the prefabs and assets holding them, so a copy
// (Object.Instantiate) holds its own copy of them: attacks, drops, conversions, effects, damages, requirements,
// events, music, goods, grid positions and locations.
using System;

[Serializable] public partial class Attack { }
[Serializable] public partial class DropTable { }
[Serializable] public partial class EffectList { }
[Serializable] public partial class RandomEvent { }
[Serializable] public partial struct Vector2i { }
public partial class CharacterDrop { [Serializable] public partial class Drop { } }
public partial class CookingStation { [Serializable] public partial class ItemConversion { } }
public partial class Fermenter { [Serializable] public partial class ItemConversion { } }
public partial class Smelter { [Serializable] public partial class ItemConversion { } }
public partial class DropTable { [Serializable] public partial struct DropData { } }
public partial class EffectList { [Serializable] public partial class EffectData { } }
public partial class HitData
{
    [Serializable] public partial struct DamageTypes { }
    [Serializable] public partial struct DamageModifiers { }
    [Serializable] public partial struct DamageModPair { }
}
public partial class MusicMan { [Serializable] public partial class NamedMusic { } }
public partial class Piece { [Serializable] public partial class Requirement { } }
public partial class Trader { [Serializable] public partial class TradeItem { } }
public partial class ZoneSystem { [Serializable] public partial class ZoneLocation { } }
