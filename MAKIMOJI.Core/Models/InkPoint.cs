namespace MAKIMOJI.Core.Models;

/// <summary>Raw device sample captured on the logical 1000×1000 authoring canvas.</summary>
public readonly struct InkPoint
{
    public InkPoint(float x, float y, float pressure, uint timeMs)
    {
        X = x;
        Y = y;
        Pressure = pressure;
        TimeMs = timeMs;
    }

    /// <summary>
    /// The codec accepts -100..1100, which allows samples slightly outside the canvas.
    /// </summary>
    public float X { get; }
    public float Y { get; }
    /// <summary>
    /// Persisted within 0..1.
    /// </summary>
    public float Pressure { get; }
    public uint TimeMs { get; }
}
