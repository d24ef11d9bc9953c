/*
 * Ink correction settings with defaults of strength 35, pressure on and an identity transform.
 * Validate throws on the first value out of range and changes nothing.
 */
using System;

namespace MAKIMOJI.Core.Models;

public sealed class InkProcessingSettings
{
    public int CorrectionStrength { get; set; } = 35;
    public bool PressureEnabled { get; set; } = true;
    public double ManualTranslateX { get; set; }
    public double ManualTranslateY { get; set; }
    public double ManualScale { get; set; } = 1.0;

    /// <summary>Validates the processing settings.</summary>
    public void Validate()
    {
        if (CorrectionStrength < 0 || CorrectionStrength > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(CorrectionStrength));
        }
        // One check covers both axes, so a bad ManualTranslateY is still reported under
        // ManualTranslateX.
        if (double.IsNaN(ManualTranslateX) || double.IsInfinity(ManualTranslateX)
            || double.IsNaN(ManualTranslateY) || double.IsInfinity(ManualTranslateY))
        {
            throw new ArgumentOutOfRangeException(nameof(ManualTranslateX), "Manual translation must be finite.");
        }
        // NaN needs its own test because every comparison with NaN is false, so it would otherwise
        // pass the 0.25..4.0 bounds.
        if (double.IsNaN(ManualScale) || double.IsInfinity(ManualScale)
            || ManualScale < 0.25
            || ManualScale > 4.0)
        {
            throw new ArgumentOutOfRangeException(nameof(ManualScale),
                "Manual scale must be between 0.25 and 4.0.");
        }
    }
}
