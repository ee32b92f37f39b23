namespace MidgardPlus.Content;

/// <summary>A weapon that fills a bar and spends it: what fills it, where it is full and
/// how it is let off.</summary>
internal sealed class LegendBar
{
    /// <summary>One point on a connected hit.</summary>
    internal const string ByHit = "hit";

    /// <summary>One point for every blow blocked, two when it was a parry.</summary>
    internal const string ByBlock = "block";

    /// <summary>One point for every parry.</summary>
    internal const string ByParry = "parry";

    /// <summary>Full, and called by holding the draw.</summary>
    internal const string HoldDraw = "hold_draw";

    /// <summary>Full, and called by a key while it is held.</summary>
    internal const string HoldKey = "hold_key";

    /// <summary>Full, and spent on the next block.</summary>
    internal const string NextBlock = "next_block";

    /// <summary>Whether only hits that are not ranged fill the bar.</summary>
    internal bool Melee;

    /// <summary>What fills the bar.</summary>
    internal string Fill = ByHit;

    /// <summary>The count a full bar is spent at.</summary>
    internal int Full = LegendCharge.Full;

    /// <summary>How the full bar is let off.</summary>
    internal string Release = "";
}
