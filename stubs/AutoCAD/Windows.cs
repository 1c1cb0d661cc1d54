// Plain stand-in for AutoCAD's .NET API (AutoCAD is a CAD host program that can't be had here):
// the ribbon of Autodesk.Windows. ComponentManager.Ribbon is null in the console host; a host that
// has a ribbon sets it.
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>The ribbon; null until a host with a ribbon sets it (settable for hosts: stand-in member).</summary>
        public static RibbonControl Ribbon { get; set; }
    }

    public class RibbonControl
    {
        public RibbonTabCollection Tabs { get; } = new RibbonTabCollection();

        /// <summary>The tab with this Id; null when there is none.</summary>
        public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
    }

    public class RibbonTabCollection : ObservableCollection<RibbonTab>
    {
    }

    public class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public bool IsActive { get; set; }
        public RibbonPanelCollection Panels { get; } = new RibbonPanelCollection();
    }

    public class RibbonPanelCollection : ObservableCollection<RibbonPanel>
    {
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonItemCollection : ObservableCollection<RibbonItem>
    {
    }

    public enum RibbonItemSize
    {
        Standard = 0,
        Large = 1,
    }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; } = true;
        public bool ShowImage { get; set; } = true;
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public RibbonItemSize Size { get; set; }
    }

    public class RibbonCommandItem : RibbonItem
    {
        /// <summary>Run when the item is clicked, with <see cref="CommandParameter"/>.</summary>
        public System.Windows.Input.ICommand CommandHandler { get; set; }
        public object CommandParameter { get; set; }
    }

    public class RibbonButton : RibbonCommandItem
    {
        public System.Windows.Controls.Orientation Orientation { get; set; }
    }
}
