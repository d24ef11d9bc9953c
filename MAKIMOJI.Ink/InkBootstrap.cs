namespace MAKIMOJI.Ink;

/// <summary>
/// Public constants for the ink module.
/// </summary>
public static class InkBootstrap
{
    /// <summary>
    /// The fixed logical canvas size.
    /// </summary>
    public const int LogicalCanvasSize = 1000;
}
