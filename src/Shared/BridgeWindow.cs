using System.Windows;
using Autodesk.Revit.UI;

namespace Tordero.Revit.Shared;

/// <summary>
/// The window that shows a plugin's view, titled with the plugin's name.
/// </summary>
public sealed class BridgeWindow : Window
{
    public BridgeWindow(UIApplication app, IRevitPlugin plugin, PluginManifest manifest)
    {
        Title = manifest.Name;
        Content = plugin.CreateView(app);
    }
}
