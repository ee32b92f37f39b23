namespace Groundwork;

internal enum CropHoverHintMode { Off, On }

/// <summary>The tool-side settings other parts read.</summary>
internal static class GroundworkToolsDomain
{
    /// <summary>Whether hovering a crop shows its remaining growth.</summary>
    internal static CropHoverHintMode CropHoverHintMode =>
        GroundworkPlugin.Settings?.Tools.CropHoverHints.Value ?? CropHoverHintMode.Off;
}
