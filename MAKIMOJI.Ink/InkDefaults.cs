namespace MAKIMOJI.Ink;

/// <summary>Public default values for ink brushes.</summary>
public static class InkDefaults
{
    /// <summary>Smallest brush width in logical-1000 units.</summary>
    public const float MinimumBrushWidth = 8f;

    /// <summary>Largest brush width in logical-1000 units.</summary>
    public const float MaximumBrushWidth = 60f;

    /// <summary>Default brush width in logical-1000 units.</summary>
    public const float DefaultBrushWidth = 26f;
}
