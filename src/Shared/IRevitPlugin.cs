using Autodesk.Revit.UI;

namespace Tordero.Revit.Shared;

/// <summary>
/// A plugin's entry type; the bootstrap makes it through its public parameterless constructor.
/// </summary>
public interface IRevitPlugin
{
    // object, not a WPF type, so that the plugin's classes also load where WPF does not.
    object CreateView(UIApplication app);
}
