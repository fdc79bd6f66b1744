/*
 * Replaces the browser context menu of a WebView2 report view with a WPF menu that saves HTML
 * through a save-file dialog. SystemReportExportContext supplies callbacks for the report data, a
 * fallback HTML string, the dialog owner and an error title, and they are invoked when the menu
 * opens or an item is clicked, not when the menu is configured. With report data available, the
 * menu offers three scopes and rebuilds the report through SystemReportBuilder. Without it, a
 * single item saves whatever custom HTML the context returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using SensorPulse.Localization;
using SensorPulse.Models;

namespace SensorPulse.Helpers
{
    internal sealed class SystemReportExportContext
    {
        public Func<SystemReportSourceData> GetSource { get; set; }
        public Func<string> GetCustomHtml { get; set; }
        public Func<Window> GetOwner { get; set; }
        public Func<string> GetErrorTitle { get; set; }
    }

    internal static class SystemReportExportHelper
    {
        public static void ConfigureWebViewSaveMenu(WebView2 webView, SystemReportExportContext context)
        {
            // CoreWebView2 must already be initialized; before that, the call does nothing and no
            // handler is attached. Each call adds another handler.
            if (webView?.CoreWebView2 == null || context == null)
                return;

            webView.CoreWebView2.ContextMenuRequested += (_, args) =>
            {
                // Marking the event handled suppresses the browser's own menu, so only the WPF
                // menu appears.
                args.Handled = true;
                ShowSaveMenu(webView, args.Location, context);
            };
        }

        private static void ShowSaveMenu(WebView2 webView, System.Drawing.Point location, SystemReportExportContext context)
        {
            var menu = new ContextMenu();

            // The source is fetched when the menu opens, only to choose the layout; SaveWithScope
            // fetches it again on click and returns silently if it is null by then.
            var source = context.GetSource?.Invoke();
            if (source != null)
            {
                var saveMenu = new MenuItem { Header = Loc.Get("SystemReport.Save") };
                saveMenu.Items.Add(CreateScopeMenuItem(context, SystemReportExportScope.Both));
                saveMenu.Items.Add(CreateScopeMenuItem(context, SystemReportExportScope.PlainSummary));
                saveMenu.Items.Add(CreateScopeMenuItem(context, SystemReportExportScope.Technical));
                menu.Items.Add(saveMenu);
            }
            else
            {
                var customSaveItem = new MenuItem { Header = Loc.Get("SystemReport.Save") };
                customSaveItem.Click += (_, __) => SaveCustomHtml(context);
                menu.Items.Add(customSaveItem);
            }

            menu.PlacementTarget = webView;
            // RelativePoint places the menu's top-left at the given offsets from the WebView's
            // top-left, taken from the click location reported by WebView2.
            menu.Placement = PlacementMode.RelativePoint;
            menu.HorizontalOffset = location.X;
            menu.VerticalOffset = location.Y;
            menu.IsOpen = true;
        }

        private static MenuItem CreateScopeMenuItem(SystemReportExportContext context, SystemReportExportScope scope)
        {
            var item = new MenuItem { Header = GetScopeLabel(scope) };
            item.Click += (_, __) => SaveWithScope(context, scope);
            return item;
        }

        private static string GetScopeLabel(SystemReportExportScope scope)
        {
            switch (scope)
            {
                case SystemReportExportScope.PlainSummary:
                    return Loc.Get("SystemReport.Save.Scope.Short");
                case SystemReportExportScope.Technical:
                    return Loc.Get("SystemReport.Save.Scope.Complete");
                default:
                    return Loc.Get("SystemReport.Save.Scope.Both");
            }
        }

        private static void SaveWithScope(SystemReportExportContext context, SystemReportExportScope scope)
        {
            var source = context.GetSource?.Invoke();
            if (source == null)
                return;

            string html = SystemReportBuilder.BuildReportHtml(source, scope);
            SaveHtml(context, html, SystemReportBuilder.GetDefaultFileName(scope));
        }

        private static void SaveCustomHtml(SystemReportExportContext context)
        {
            string html = context.GetCustomHtml?.Invoke() ?? string.Empty;
            // Custom HTML reuses the default file name of the Both scope.
            SaveHtml(context, html, SystemReportBuilder.GetDefaultFileName(SystemReportExportScope.Both));
        }

        private static void SaveHtml(
            SystemReportExportContext context,
            string html,
            string defaultFileName)
        {
            var owner = context.GetOwner?.Invoke();
            // When no error-title callback is set or it returns null, the report window title is
            // used.
            string errorTitle = context.GetErrorTitle?.Invoke() ?? Loc.Get("SystemReport.Window.Title");

            var dialog = new SaveFileDialog
            {
                Filter = Loc.Get("Export.Report.Filter"),
                FileName = defaultFileName,
                DefaultExt = ".html",
                AddExtension = true,
                OverwritePrompt = true
            };

            // Cancelling the dialog returns without writing anything.
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                SystemReportBuilder.WriteHtmlToFile(dialog.FileName, html);
            }
            catch (Exception ex)
            {
                // Any write failure, including a blank path rejected by WriteHtmlToFile, is shown
                // in an error box instead of being thrown to the caller.
                MessageBox.Show(owner, Loc.Format("Export.Error", ex.Message), errorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
