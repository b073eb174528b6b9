// Stand-in for Revit's API: Revit cannot be had here, so this holds just the members that
// src/Application.cs calls. A build for Revit references Revit's own RevitAPI.dll and
// RevitAPIUI.dll in its place.
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }

    /// <summary>Tells Revit whether it opens a transaction around a command.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) => Mode = mode;

        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>The elements a command hands back to Revit.</summary>
    public class ElementSet { }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    /// <summary>An add-in that Revit starts and stops.</summary>
    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    /// <summary>A command that a ribbon button runs.</summary>
    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, DB.ElementSet elements);
    }

    /// <summary>What Revit hands an add-in at start-up.</summary>
    public class UIControlledApplication
    {
        public RibbonPanel CreateRibbonPanel(string panelName) => new RibbonPanel();
    }

    /// <summary>A ribbon panel; keeps the buttons added to it.</summary>
    public class RibbonPanel
    {
        public List<PushButtonData> Items { get; } = new List<PushButtonData>();

        public void AddItem(PushButtonData item) => Items.Add(item);
    }

    /// <summary>A ribbon button bound by class name to a command in an assembly.</summary>
    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string? ToolTip { get; set; }
        public ImageSource? LargeImage { get; set; }
        public ImageSource? Image { get; set; }
    }

    /// <summary>What Revit hands a command when it runs.</summary>
    public class ExternalCommandData
    {
        public UIApplication Application { get; } = new UIApplication();
    }

    /// <summary>The running Revit session.</summary>
    public class UIApplication
    {
        public IntPtr MainWindowHandle => IntPtr.Zero;
    }

    /// <summary>Revit's message box; here it writes to the console.</summary>
    public static class TaskDialog
    {
        public static void Show(string title, string mainInstruction) => Console.WriteLine(title + ": " + mainInstruction);
    }
}
