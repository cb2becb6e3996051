// Stands in for AutoCAD's ribbon (AdWindows, namespace Autodesk.Windows): the classes and members that
// Ribbon.cs sets. There is no ribbon here: ComponentManager.Ribbon is null and no ribbon item is initialized.
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows;

public static class ComponentManager
{
    public static RibbonControl? Ribbon => null;
    /// <summary>
    /// Handlers are dropped here and never run, while AdWindows raises this event as each ribbon
    /// item is initialized.
    /// </summary>
    public static event EventHandler<RibbonItemEventArgs>? ItemInitialized { add { } remove { } }
}

public sealed class RibbonItemEventArgs : EventArgs;

public sealed class RibbonControl
{
    public List<RibbonTab> Tabs { get; } = [];
    public RibbonTab? FindTab(string id) => Tabs.Find(t => t.Id == id);
}

public sealed class RibbonTab
{
    public string Title { get; set; } = "";
    public string Id { get; set; } = "";
    public List<RibbonPanel> Panels { get; } = [];
}

public sealed class RibbonPanel
{
    public RibbonPanelSource? Source { get; set; }
}

public sealed class RibbonPanelSource
{
    public string Title { get; set; } = "";
    public List<RibbonItem> Items { get; } = [];
}

public enum RibbonItemSize { Standard, Large }

public class RibbonItem
{
    public string Text { get; set; } = "";
    public bool ShowText { get; set; }
    public bool ShowImage { get; set; }
    public RibbonItemSize Size { get; set; }
    public ImageSource? LargeImage { get; set; }
    public ImageSource? Image { get; set; }
    public object? ToolTip { get; set; }
}

public sealed class RibbonButton : RibbonItem
{
    public Orientation Orientation { get; set; }
    public object? CommandParameter { get; set; }
    public ICommand? CommandHandler { get; set; }
}

public sealed class RibbonToolTip
{
    public string Title { get; set; } = "";
    public object? Content { get; set; }
    public string Command { get; set; } = "";
}
