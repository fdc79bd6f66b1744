namespace SensorPulse.Helpers
{
    /// <summary>CSS shared by the HTML the app shows in its embedded browser, in the theme's colours.</summary>
    public static class WebContentThemeStyles
    {
        /// <summary>Scrollbar rules for Chromium-based views (WebView2) matching the app's scrollbars.</summary>
        public static string BuildScrollbarRules()
        {
            var track = SystemReportBuilder.ReportThemePalette.Resolve("BackgroundBrush", "#0F1117");
            var thumb = SystemReportBuilder.ReportThemePalette.Resolve("ControlBorderBrush", "#2A3142");
            var hover = SystemReportBuilder.ReportThemePalette.Resolve("TextMutedBrush", "#9AA3B5");
            return "::-webkit-scrollbar{width:12px;height:12px;}"
                   + "::-webkit-scrollbar-track{background:" + track + ";}"
                   + "::-webkit-scrollbar-thumb{background:" + thumb + ";border-radius:6px;border:3px solid " + track + ";}"
                   + "::-webkit-scrollbar-thumb:hover{background:" + hover + ";}"
                   + "::-webkit-scrollbar-corner{background:" + track + ";}";
        }
    }
}
