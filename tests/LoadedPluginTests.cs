/*
 * Tests that LoadedPlugin builds a plugin's entry type from the DLL named in its manifest, keeps
 * that type until DropCache, and throws on a missing file or type. Each test gets a fresh random
 * temporary folder holding a copy of this test assembly as sample.dll, deleted with its contents
 * on Dispose.
 */
using System;
using System.IO;
using Autodesk.Revit.UI;
using Tordero.Revit.Shared;
using Xunit;

namespace Tordero.Revit.Bootstrap.Tests;

/// <summary>
/// The plugin the tests load: a copy of this test DLL in a temporary plugin folder.
/// </summary>
public sealed class SamplePlugin : IRevitPlugin
{
    public object CreateView(UIApplication app) => "sample view";
}

/// <summary>
/// Loading a plugin's entry type for Open, and dropping it for Reload.
/// </summary>
public sealed class LoadedPluginTests : IDisposable
{
    private readonly string _pluginDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public LoadedPluginTests()
    {
        Directory.CreateDirectory(_pluginDir);
        File.Copy(typeof(SamplePlugin).Assembly.Location, Path.Combine(_pluginDir, "sample.dll"));
    }

    public void Dispose() => Directory.Delete(_pluginDir, true);

    private LoadedPlugin Plugin(string assembly = "sample.dll", string entryPoint = "Tordero.Revit.Bootstrap.Tests.SamplePlugin")
        => new(new PluginManifest { Id = "sample", Name = "Sample", Assembly = assembly, EntryPoint = entryPoint }, _pluginDir);

    [Fact]
    public void CreateInstanceLoadsFromBytesAndReloadsAfterDropCache()
    {
        LoadedPlugin plugin = Plugin();

        IRevitPlugin first = plugin.CreateInstance();
        // The type differs from this assembly's SamplePlugin, so the copy was loaded separately
        // and not resolved to the already loaded test DLL.
        Assert.NotSame(typeof(SamplePlugin), first.GetType());
        Assert.Equal("sample view", first.CreateView(new UIApplication()));
        // A second call reuses the same loaded type.
        Assert.Same(first.GetType(), plugin.CreateInstance().GetType());

        plugin.DropCache();
        // After DropCache, the assembly is loaded again, giving a new type object.
        Assert.NotSame(first.GetType(), plugin.CreateInstance().GetType());
    }

    [Fact]
    public void CreateInstanceFailsOnMissingAssemblyOrEntryPoint()
    {
        Assert.Throws<FileNotFoundException>(() => Plugin(assembly: "missing.dll").CreateInstance());
        // An entry point that names no type throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => Plugin(entryPoint: "No.Such.Type").CreateInstance());
    }
}
