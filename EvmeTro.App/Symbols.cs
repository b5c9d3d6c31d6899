namespace EvmeTro.App;

/// <summary>Icon-font glyphs (Segoe Fluent Icons / Segoe MDL2 Assets) that the code names.</summary>
internal static class Symbols
{
    /// <summary>The memory chip.</summary>
    public const string RAM = "\uE964";
}
