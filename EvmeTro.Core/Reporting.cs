namespace EvmeTro.Core;

/// <summary>One control state, one visible explanation.</summary>
public sealed record Capability(string Provider, string Feature, Support Status, string Detail, string Source);

/// <summary>
/// Plain description of one detected hardware part, kept for display.
/// </summary>
public sealed record HardwareItem(string Category, string Name, string Details);
