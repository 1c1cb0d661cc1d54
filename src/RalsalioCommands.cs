using System;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Ai;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// The plug-in's commands and its ribbon tab. AutoCAD creates its own instance for instance
    /// commands, so whatever must last is static.
    /// </summary>
    public partial class RalsalioCommands
    {
        private const string TabId = "RALSALIO_TAB";

        /// <summary>Builds the ribbon tab: one button a command, each with its ThemeIcons icon.</summary>
        public void InitRibbon()
        {
            var ribbon = ComponentManager.Ribbon;
            if (ribbon == null || ribbon.FindTab(TabId) != null) return;

            // The icons follow the saved theme, so the flag is set before any icon loads.
            ThemeIcons.SetDarkMode(!ThemeManager.IsLight);

            var source = new RibbonPanelSource { Title = "Ralsalio" };
            foreach (var (text, command, icon) in RibbonCommands())
            {
                var image = icon();
                source.Items.Add(new RibbonButton
                {
                    Id = command,
                    Text = text,
                    ShowText = true,
                    ShowImage = true,
                    Image = image,
                    LargeImage = image,
                    Size = RibbonItemSize.Large,
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    CommandHandler = new RibbonCommandHandler(),
                    CommandParameter = command
                });
            }
            var tab = new RibbonTab { Title = "Ralsalio", Id = TabId };
            tab.Panels.Add(new RibbonPanel { Source = source });
            ribbon.Tabs.Add(tab);
        }

        /// <summary>The ribbon's buttons: text, command and icon.</summary>
        private static (string, string, Func<BitmapSource>)[] RibbonCommands() => new (string, string, Func<BitmapSource>)[]
        {
            ("Standardize", "RALSALIO", () => ThemeIcons.LogoIcon()),
            ("Export Template", "RALSALIOEXPORT", () => ThemeIcons.ExportTemplateIcon()),
            ("Apply Template", "RALSALIOAPPLY", () => ThemeIcons.ExportTemplateAltIcon()),
            ("Batch", "RALSALIOBATCH", () => ThemeIcons.BatchProcessIcon()),
            ("Style Review", "RALSALIOSTYLES", () => ThemeIcons.StyleReviewIcon()),
            ("Compliance", "RALSALIOCOMPLIANCE", () => ThemeIcons.ComplianceIcon()),
            ("LISP Library", "RALSALIOLISP", () => ThemeIcons.LispLibraryIcon()),
            ("Plot Styles", "RALSALIOPLOTSTYLES", () => ThemeIcons.PlotStylesIcon()),
            ("Sign Out", "RALSALIOLOGOUT", () => ThemeIcons.LogoutIcon()),
            ("Theme", "RALSALIOTHEME", () => ThemeIcons.ThemeToggleIcon()),
        };

        /// <summary>Sends the button's command to the active drawing.</summary>
        private sealed class RibbonCommandHandler : System.Windows.Input.ICommand
        {
            public event EventHandler CanExecuteChanged { add { } remove { } }

            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter)
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null && parameter is string command)
                    doc.SendStringToExecute("_" + command + " ", true, false, false);
            }
        }
    }
}
