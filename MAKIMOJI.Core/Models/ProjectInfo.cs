/*
 * Project metadata whose properties each read or write a backing field under one private lock, so
 * a single get or set never tears, though reading several properties gives no combined snapshot.
 * Defaults come from ProjectFormat, string setters turn null into an empty string, and no value is
 * range-checked.
 */
using System;

namespace MAKIMOJI.Core.Models;

/// <summary>In-memory project metadata.</summary>
public sealed class ProjectInfo
{
    /// <summary>
    /// The lock object is private, so no outside code can take the same lock and hold up these
    /// accessors.
    /// </summary>
    private readonly object _gate = new object();
    private Guid _projectUuid;
    private string _title = string.Empty;
    private int _formatVersion = ProjectFormat.CurrentVersion;
    private int _charsetVersion = ProjectFormat.CurrentCharsetVersion;
    private string _appVersion = ProjectFormat.AppVersion;
    private string _referenceFont = "Yu Gothic";
    private double _referenceOpacity = 0.15;
    private int _correctionStrength = 35;
    private double _defaultBrushWidth = ProjectFormat.DefaultBrushWidth;
    private bool _pressureEnabled = true;
    private string _lastPreviewText = string.Empty;
    /// <summary>
    /// Both timestamps stay at default(DateTime) until assigned.
    /// </summary>
    private DateTime _createdUtc;
    private DateTime _updatedUtc;

    public Guid ProjectUuid { get { lock (_gate) return _projectUuid; } set { lock (_gate) _projectUuid = value; } }
    /// <summary>
    /// A null title is stored as an empty string, so readers never get null.
    /// </summary>
    public string Title { get { lock (_gate) return _title; } set { lock (_gate) _title = value ?? string.Empty; } }
    public int FormatVersion { get { lock (_gate) return _formatVersion; } set { lock (_gate) _formatVersion = value; } }
    public int CharsetVersion { get { lock (_gate) return _charsetVersion; } set { lock (_gate) _charsetVersion = value; } }
    public DateTime CreatedUtc { get { lock (_gate) return _createdUtc; } set { lock (_gate) _createdUtc = value; } }
    public DateTime UpdatedUtc { get { lock (_gate) return _updatedUtc; } set { lock (_gate) _updatedUtc = value; } }
    public string AppVersion { get { lock (_gate) return _appVersion; } set { lock (_gate) _appVersion = value ?? string.Empty; } }
    public string ReferenceFont { get { lock (_gate) return _referenceFont; } set { lock (_gate) _referenceFont = value ?? string.Empty; } }
    public double ReferenceOpacity { get { lock (_gate) return _referenceOpacity; } set { lock (_gate) _referenceOpacity = value; } }
    /// <summary>
    /// Stored as given, with no 0..100 check like the one in InkProcessingSettings.Validate.
    /// </summary>
    public int CorrectionStrength { get { lock (_gate) return _correctionStrength; } set { lock (_gate) _correctionStrength = value; } }
    public double DefaultBrushWidth { get { lock (_gate) return _defaultBrushWidth; } set { lock (_gate) _defaultBrushWidth = value; } }
    public bool PressureEnabled { get { lock (_gate) return _pressureEnabled; } set { lock (_gate) _pressureEnabled = value; } }
    public string LastPreviewText { get { lock (_gate) return _lastPreviewText; } set { lock (_gate) _lastPreviewText = value ?? string.Empty; } }

}
