using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Tordero.Revit.Shared;

namespace Tordero.Revit.Bootstrap;

/// <summary>
/// Bootstrap — self-contained plugin host. Scans &lt;bootstrap&gt;/../plugins/&lt;id&gt;/manifest.json
/// at startup, builds 8 fixed ribbon slots, and loads the actual plugin
/// assemblies *fresh into this process* on each "Open" — so 3dshouse picks up
/// new builds without restarting. No shadow copying.
/// </summary>
public sealed class Application : IExternalApplication
{
    private const string PanelName = "Tordero";

    public Result OnStartup(UIControlledApplication app)
    {
        try
        {
            string dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)!;
            PluginRegistry.Initialize(dir);
            CreateRibbon(app, dir);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Any exception during discovery or ribbon setup is shown in a dialog and marks the
            // add-in as failed to start.
            TaskDialog.Show("3dshouse", "Bootstrap failed:\n\n" + ex);
            return Result.Failed;
        }
    }

    public Result OnShutdown(UIControlledApplication app) => Result.Succeeded;

    private static void CreateRibbon(UIControlledApplication app, string bootstrapDir)
    {
        RibbonPanel panel = app.CreateRibbonPanel(PanelName);
        string bootAssembly = Path.Combine(bootstrapDir, "Tordero.Revit.Bootstrap.dll");
        // The order here must match the slot index, because each button is bound by class name to
        // a command that hardcodes its slot.
        string[] commands = new[]
        {
            typeof(OpenSlot0Command).FullName!,
            typeof(OpenSlot1Command).FullName!,
            typeof(OpenSlot2Command).FullName!,
            typeof(OpenSlot3Command).FullName!,
            typeof(OpenSlot4Command).FullName!,
            typeof(OpenSlot5Command).FullName!,
            typeof(OpenSlot6Command).FullName!,
            typeof(OpenSlot7Command).FullName!,
        };
        for (int i = 0; i < PluginRegistry.MaxSlots; i++)
        {
            LoadedPlugin? plugin = PluginRegistry.Slots[i];
            if (plugin is null) continue;
            var button = new PushButtonData(
                name: $"OpenSlot{i}",
                text: plugin.Manifest.Name.Replace(" ", "\n"),
                assemblyName: bootAssembly,
                className: commands[i]);
            if (!string.IsNullOrEmpty(plugin.Manifest.Description)) button.ToolTip = plugin.Manifest.Description;
            button.LargeImage = LoadIcon(plugin.PluginDir, plugin.Manifest.LargeIcon);
            button.Image = LoadIcon(plugin.PluginDir, plugin.Manifest.SmallIcon);
            panel.AddItem(button);
        }
        panel.AddItem(new PushButtonData(
            name: "ReloadPlugins",
            text: "Reload\nPlugins",
            assemblyName: bootAssembly,
            className: typeof(ReloadAllCommand).FullName!));
    }

    private static BitmapImage? LoadIcon(string pluginDir, string? iconFile)
    {
        // A missing or empty icon name, or a file that does not exist, leaves the button without
        // an image instead of failing.
        if (string.IsNullOrEmpty(iconFile)) return null;
        string full = Path.Combine(pluginDir, iconFile);
        if (!File.Exists(full)) return null;
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad decodes the image at EndInit, so the icon file is not held open afterwards.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.UriSource = new Uri(full, UriKind.Absolute);
        bmp.EndInit();
        // Freezing makes the bitmap read-only, so it can be used from threads other than the one
        // that created it.
        bmp.Freeze();
        return bmp;
    }
}

/// <summary>
/// A plugin discovered on disk (manifest + its plugin directory).
/// Assembly loading is fresh per Open — see <see cref="CreateInstance"/>.
/// </summary>
internal sealed class LoadedPlugin
{
    public LoadedPlugin(PluginManifest manifest, string pluginDir)
    {
        Manifest = manifest;
        PluginDir = pluginDir;
    }

    public PluginManifest Manifest { get; }
    public string PluginDir { get; }

    /// <summary>Loads the plugin fresh from disk (cached per LoadedPlugin instance;
    /// cleared by <see cref="DropCache"/>) and returns a plugin instance.</summary>
    public IRevitPlugin CreateInstance()
    {
        EnsureLoaded();
        // The entry type must implement IRevitPlugin and have a public parameterless constructor,
        // or the cast or Activator throws.
        return (IRevitPlugin)Activator.CreateInstance(_entryType!)!
               ?? throw new InvalidOperationException($"Activator returned null for {Manifest.EntryPoint}");
    }

    public void DropCache()
    {
        _entryType = null;
    }

    private void EnsureLoaded()
    {
        // The loaded type is reused by every Open until DropCache clears it, so a rebuilt DLL is
        // only picked up after Reload.
        if (_entryType is not null) return;
        string dll = Path.Combine(PluginDir, Manifest.Assembly);
        if (!File.Exists(dll)) throw new FileNotFoundException("plugin assembly missing: " + dll);
        byte[] bytes = File.ReadAllBytes(dll);
        // Loading from a byte array keeps the DLL file unlocked, so a new build can overwrite it
        // while Revit runs. Every load after DropCache adds another copy of the assembly to the
        // process, and earlier copies stay loaded.
        var asm = System.Reflection.Assembly.Load(bytes);
        _entryType = asm.GetType(Manifest.EntryPoint)
                     ?? throw new InvalidOperationException($"entryPoint type '{Manifest.EntryPoint}' not found in {Manifest.Assembly}");
    }

    private Type? _entryType;
}

/// <summary>
/// One fixed ribbon button per plugin, sorted by id. Up to 8.
/// </summary>
internal static class PluginRegistry
{
    public const int MaxSlots = 8;
    private static readonly LoadedPlugin?[] _slots = new LoadedPlugin?[MaxSlots];
    private static readonly Dictionary<string, BridgeWindow> _openWindows = new();
    private static string _pluginsRoot = "";
    // The plugin folder each ribbon button was made for, by slot. The buttons are made once, from
    // the first scan, so a rescan puts each plugin back in the slot of its button.
    private static string?[]? _buttonDirs;

    public static IReadOnlyList<LoadedPlugin?> Slots => _slots;

    public static void Initialize(string bootstrapDir)
    {
        // The plugins folder is a sibling of the folder that holds this DLL.
        _pluginsRoot = Path.GetFullPath(Path.Combine(bootstrapDir, "..", "plugins"));
        Discover();
        _buttonDirs = _slots.Select(s => s?.PluginDir).ToArray();
    }

    private static void Discover()
    {
        // Clear every slot first so that a rescan finding fewer plugins leaves no old entries
        // behind.
        for (int i = 0; i < _slots.Length; i++) _slots[i] = null;
        if (!Directory.Exists(_pluginsRoot)) return;
        int idx = 0;
        // At startup slot numbers follow the sorted directory order, counting only folders with a
        // usable manifest. With folders a, b (no manifest) and c, a gets slot 0 and c gets slot 1.
        foreach (var dir in Directory.EnumerateDirectories(_pluginsRoot).OrderBy(d => d))
        {
            // Only the first eight valid plugins get slots; any others are ignored without a
            // message.
            if (idx >= MaxSlots) break;
            string manifestPath = Path.Combine(dir, "manifest.json");
            if (!File.Exists(manifestPath)) continue;
            try
            {
                var manifest = Newtonsoft.Json.JsonConvert.DeserializeObject<PluginManifest>(File.ReadAllText(manifestPath));
                // A manifest without an Id, or one that fails to parse, is skipped and does not
                // use up a slot.
                if (manifest is null || string.IsNullOrEmpty(manifest.Id)) continue;
                // A plugin added since startup has no button, so a rescan leaves it out.
                int slot = _buttonDirs is null ? idx++ : Array.IndexOf(_buttonDirs, dir);
                if (slot >= 0) _slots[slot] = new LoadedPlugin(manifest, dir);
            }
            catch (Exception) { continue; }
        }
    }

    /// <summary>Opens (or brings forward) the plugin in a given slot. If one is
    /// already open for this plugin id, focuses it instead of spawning a second
    /// window for the same plugin. Plugin assembly is loaded fresh from disk so
    /// new builds are picked up (bootstrap does not shadow-copy).</summary>
    public static Result OpenSlot(int slot, ExternalCommandData commandData)
    {
        // An out-of-range slot index is cancelled quietly.
        if (slot < 0 || slot >= MaxSlots) return Result.Cancelled;
        LoadedPlugin? loaded = _slots[slot];
        if (loaded is null)
        {
            // A button can outlive its plugin when a reload no longer finds the plugin's folder or
            // manifest.
            TaskDialog.Show("3dshouse", $"No plugin in slot {slot}. Try Reload Plugins.");
            return Result.Cancelled;
        }

        return OpenInternal(loaded, commandData);
    }

    private static Result OpenInternal(LoadedPlugin loaded, ExternalCommandData commandData)
    {
        // If this plugin's UI is already open somewhere, just bring it forward.
        if (_openWindows.TryGetValue(loaded.Manifest.Id, out var existing))
        {
            try
            {
                existing.Activate();
                return Result.Succeeded;
            }
            catch { _openWindows.Remove(loaded.Manifest.Id); }
        }

        try
        {
            IRevitPlugin instance = loaded.CreateInstance();
            var window = new BridgeWindow(commandData.Application, instance, loaded.Manifest);
            // Owning the window by Revit's main window keeps it above Revit and makes it minimize
            // along with Revit.
            new WindowInteropHelper(window).Owner = commandData.Application.MainWindowHandle;
            // Removal goes by Id, so if a window closes after its entry was cleared or replaced,
            // that entry is removed as well.
            window.Closed += (_, _) => _openWindows.Remove(loaded.Manifest.Id);
            _openWindows[loaded.Manifest.Id] = window;
            window.Show();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("3dshouse", $"Failed to open '{loaded.Manifest.Name}':\n\n{ex.Message}");
            return Result.Failed;
        }
    }

    public static void ReloadAll()
    {
        // Close open windows before dropping the assembly cache, otherwise the
        // old concrete types are still referenced by the WPF objects.
        var snapshot = _openWindows.Values.ToArray();
        // Clear the map and work from a snapshot, because each Close fires the Closed handler,
        // which removes entries from this same dictionary.
        _openWindows.Clear();
        foreach (var w in snapshot)
        {
            try { w.Close(); } catch { /* swallow */ }
        }
        foreach (var ld in _slots)
        {
            try { ld?.DropCache(); } catch { /* swallow */ }
        }
        // The ribbon buttons are created only at startup; this rescan refills the slots that those
        // existing buttons read from.
        Discover();
    }
}

/// <summary>
/// In Manual mode Revit opens no transaction, so any document change has to start its own.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class OpenSlot0Command : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        => PluginRegistry.OpenSlot(0, cd);
}

[Transaction(TransactionMode.Manual)]
public sealed class OpenSlot1Command : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        => PluginRegistry.OpenSlot(1, cd);
}

[Transaction(TransactionMode.Manual)]
public sealed class OpenSlot2Command : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        => PluginRegistry.OpenSlot(2, cd);
}

[Transaction(TransactionMode.Manual)]
public sealed class OpenSlot3Command : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        => PluginRegistry.OpenSlot(3, cd);
}

[Transaction(TransactionMode.Manual)]
public sealed class OpenSlot4Command : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        => PluginRegistry.OpenSlot(4, cd);
}

[Transaction(TransactionMode.Manual)]
public sealed class OpenSlot5Command : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        => PluginRegistry.OpenSlot(5, cd);
}

[Transaction(TransactionMode.Manual)]
public sealed class OpenSlot6Command : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        => PluginRegistry.OpenSlot(6, cd);
}

[Transaction(TransactionMode.Manual)]
public sealed class OpenSlot7Command : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        => PluginRegistry.OpenSlot(7, cd);
}

[Transaction(TransactionMode.Manual)]
public sealed class ReloadAllCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
    {
        PluginRegistry.ReloadAll();
        return Result.Succeeded;
    }
}
