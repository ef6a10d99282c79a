namespace RenneLix.Platform;

/// <summary>
/// Zustand des Autostart-Opt-ins.
/// </summary>
public sealed record AutostartState(bool Enabled, bool CanChange, bool Packaged);
