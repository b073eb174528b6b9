namespace Tordero.Revit.Shared;

/// <summary>
/// A plugin's manifest.json, read by the bootstrap when it scans the plugins folder.
/// </summary>
public sealed class PluginManifest
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>The plugin's DLL, relative to its folder.</summary>
    public string Assembly { get; set; } = "";
    /// <summary>Full name of the type that implements <see cref="IRevitPlugin"/>.</summary>
    public string EntryPoint { get; set; } = "";
    public string? LargeIcon { get; set; }
    public string? SmallIcon { get; set; }
}
