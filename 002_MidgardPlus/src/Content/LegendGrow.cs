namespace MidgardPlus.Content;

/// <summary>How a legendary grows with use.</summary>
internal sealed class LegendGrow
{
    /// <summary>Whether this growth is of the blocking kind.</summary>
    internal bool Block;

    /// <summary>How many kills the full growth takes.</summary>
    internal int Kills = 200;

    /// <summary>The floor the growth never falls below.</summary>
    internal float Floor = 0.55f;
}
