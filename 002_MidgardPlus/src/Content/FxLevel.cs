namespace MidgardPlus.Content
{
    /// <summary>How many of the legendaries' effects this computer shows ("My legendary effects").</summary>
    public enum FxLevel
    {
        Light, Tame, Full
    }
}
