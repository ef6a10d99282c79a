using RenneLix.Data;

namespace RenneLix.Viewer;

/// <summary>The bridge's camera list and the error of the last refresh, if it failed.</summary>
public sealed record ViewerState(IReadOnlyList<CameraDto> List, string? Error);
