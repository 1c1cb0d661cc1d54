using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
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

        /// <summary>Gives every button of the tab its icon again, for the current theme.</summary>
        private static void RefreshRibbonIcons()
        {
            var tab = ComponentManager.Ribbon?.FindTab(TabId);
            if (tab == null) return;
            var icons = RibbonCommands().ToDictionary(c => c.Command, c => c.Icon);
            foreach (var panel in tab.Panels)
                foreach (var item in panel.Source.Items)
                    if (item is RibbonButton button && button.Id != null && icons.TryGetValue(button.Id, out var icon))
                        button.Image = button.LargeImage = icon();
        }

        /// <summary>The ribbon's buttons: text, command and icon.</summary>
        private static (string Text, string Command, Func<BitmapSource> Icon)[] RibbonCommands() => new (string, string, Func<BitmapSource>)[]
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

        /// <summary>
        /// The session every cloud command starts with: the saved token while it is valid, else the sign-in window.
        /// Null when the user did not sign in.
        /// </summary>
        internal static SupabaseService StartSession()
        {
            string token = ConfigManager.GetToken();
            var svc = new SupabaseService();
            svc.SetToken(token);
            // A saved token that has expired is forgotten, and the user signs in again.
            if (!string.IsNullOrEmpty(token) && !Wait(() => svc.ValidateTokenAsync()))
                ConfigManager.SaveToken(token = null);
            if (string.IsNullOrEmpty(token))
            {
                if (!ShowLoginWindow())
                {
                    Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n[Ralsalio] Not signed in.");
                    return null;
                }
                token = ConfigManager.GetToken();
                svc.SetToken(token);
            }
            // The AI prompts come from the AI host's ai_prompts table, refreshed in the background.
            PromptStore.StartRefresh(token);
            return svc;
        }

        private static bool ShowLoginWindow()
        {
            var window = new LoginWindow();
            Application.ShowModalWindow(window);
            return window.LoggedIn;
        }

        /// <summary>
        /// Lists the user's templates on the command line and asks for one by number. Null when
        /// there is none or the prompt was cancelled.
        /// </summary>
        internal static TemplateInfo PickTemplate(Editor ed, SupabaseService svc)
        {
            List<TemplateInfo> templates = Wait(() => svc.GetTemplatesAsync());
            if (templates.Count == 0)
            {
                ed.WriteMessage("\n[Ralsalio] No templates found.");
                return null;
            }
            for (int i = 0; i < templates.Count; i++)
                ed.WriteMessage($"\n  {i + 1}. {templates[i].Name}");
            var options = new PromptIntegerOptions($"\nTemplate number [1-{templates.Count}]: ")
            {
                LowerLimit = 1,
                UpperLimit = templates.Count
            };
            var result = ed.GetInteger(options);
            return result.Status == PromptStatus.OK ? templates[result.Value - 1] : null;
        }

        /// <summary>
        /// Runs backend work to its end from a command. It runs on the thread pool, so its
        /// continuations never wait for the command's own thread.
        /// </summary>
        internal static T Wait<T>(Func<Task<T>> work) => Task.Run(work).GetAwaiter().GetResult();

        /// <summary>Signs out: forgets the saved tokens and the cached organization and plan.</summary>
        [CommandMethod("RALSALIOLOGOUT")]
        public void RalsalioLogout()
        {
            var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            if (string.IsNullOrEmpty(ConfigManager.GetToken()))
            {
                ed?.WriteMessage("\n[Ralsalio] No session to sign out of.");
                return;
            }
            ConfigManager.SaveToken(null);
            ConfigManager.SaveRefreshToken(null);
            new SupabaseService().SetToken(null);
            ed?.WriteMessage("\n[Ralsalio] Signed out.");
        }

        /// <summary>
        /// Flips the saved theme (dark, light); windows opened afterwards take it, and the ribbon
        /// buttons take their icons again.
        /// </summary>
        [CommandMethod("RALSALIOTHEME")]
        public void RalsalioTheme()
        {
            string next = ThemeManager.ToggleSavedTheme();
            ThemeIcons.SetDarkMode(next == "dark");
            if (ComponentManager.Ribbon != null) RefreshRibbonIcons();
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n[Ralsalio] Theme: {next}.");
        }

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
