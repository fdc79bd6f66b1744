/*
 * Fills a WPF StackPanel with the content of one help topic. Populate clears the panel, then
 * switches on the topic id to a builder that adds a lead line, headings, paragraphs, bullet lists,
 * an optional code block and a closing note in a fixed sequence. Each piece of text is a
 * localisation key passed to Loc.Get, and each element takes a named style from the application
 * resources. GetTitleKey maps the same topic ids to title keys.
 */
using System.Windows;
using System.Windows.Controls;

namespace SensorPulse.Helpers
{
    /// <summary>Builds structured manual content inside the in-app setup guide.</summary>
    internal static class SetupGuideContentBuilder
    {
        /// <summary>
        /// Clearing first means repeated calls replace the topic instead of stacking content. An
        /// unknown or null topic id falls to the default branch and shows a single unknown-topic
        /// paragraph.
        /// </summary>
        public static void Populate(StackPanel host, string topicId)
        {
            if (host == null)
                return;

            host.Children.Clear();

            switch (topicId)
            {
                case "localhost-api":
                    BuildLocalhostApi(host);
                    break;
                case "metrics-csv-export":
                    BuildMetricsCsvExport(host);
                    break;
                default:
                    AddParagraph(host, "Guide.Common.UnknownTopic");
                    break;
            }
        }

        /// <summary>
        /// Uses the same ids as Populate; a topic added to only one of the two switches shows a
        /// generic title or a generic body.
        /// </summary>
        public static string GetTitleKey(string topicId)
        {
            switch (topicId)
            {
                case "localhost-api":
                    return "Guide.LocalhostApi.Title";
                case "metrics-csv-export":
                    return "Guide.MetricsCsvExport.Title";
                default:
                    return "Guide.Common.Title";
            }
        }

        /// <summary>
        /// Four sections follow the lead, and the elements appear in exactly the order they are
        /// added, so moving a call moves that block on screen without changing its key.
        /// </summary>
        private static void BuildLocalhostApi(StackPanel host)
        {
            AddLead(host, "Guide.LocalhostApi.Lead");

            AddHeading(host, "Guide.LocalhostApi.S1.Title");
            AddParagraph(host, "Guide.LocalhostApi.S1.P1");
            AddBullets(host,
                "Guide.LocalhostApi.S1.B1",
                "Guide.LocalhostApi.S1.B2",
                "Guide.LocalhostApi.S1.B3");

            AddHeading(host, "Guide.LocalhostApi.S2.Title");
            AddBullets(host,
                "Guide.LocalhostApi.S2.B1",
                "Guide.LocalhostApi.S2.B2",
                "Guide.LocalhostApi.S2.B3",
                "Guide.LocalhostApi.S2.B4",
                "Guide.LocalhostApi.S2.B5");

            AddHeading(host, "Guide.LocalhostApi.S3.Title");
            AddParagraph(host, "Guide.LocalhostApi.S3.P1");
            AddCode(host, "Guide.LocalhostApi.S3.Code");

            AddHeading(host, "Guide.LocalhostApi.S4.Title");
            AddParagraph(host, "Guide.LocalhostApi.S4.P1");
            AddBullets(host,
                "Guide.LocalhostApi.S4.B1",
                "Guide.LocalhostApi.S4.B2",
                "Guide.LocalhostApi.S4.B3");

            AddNote(host, "Guide.LocalhostApi.Note");
        }

        /// <summary>
        /// A shorter topic with two sections and a note and no code block.
        /// </summary>
        private static void BuildMetricsCsvExport(StackPanel host)
        {
            AddLead(host, "Guide.MetricsCsvExport.Lead");

            AddHeading(host, "Guide.MetricsCsvExport.S1.Title");
            AddBullets(host,
                "Guide.MetricsCsvExport.S1.B1",
                "Guide.MetricsCsvExport.S1.B2",
                "Guide.MetricsCsvExport.S1.B3");

            AddHeading(host, "Guide.MetricsCsvExport.S2.Title");
            AddParagraph(host, "Guide.MetricsCsvExport.S2.P1");

            AddNote(host, "Guide.MetricsCsvExport.Note");
        }

        /// <summary>
        /// Returns null when there is no current Application or the key is missing; assigning a
        /// null Style leaves the element with its default look.
        /// </summary>
        private static Style? FindStyle(string key) =>
            Application.Current?.TryFindResource(key) as Style;

        /// <summary>
        /// Headings get 18 units of space above and 6 below, which sets each section apart from the
        /// text before it.
        /// </summary>
        private static void AddHeading(StackPanel host, string key)
        {
            host.Children.Add(new TextBlock
            {
                Text = Loc.Get(key),
                Style = FindStyle("HelpManualHeading3"),
                Margin = new Thickness(0, 18, 0, 6),
            });
        }

        private static void AddLead(StackPanel host, string key)
        {
            host.Children.Add(new TextBlock
            {
                Text = Loc.Get(key),
                Style = FindStyle("HelpManualLead"),
                Margin = new Thickness(0, 0, 0, 8),
            });
        }

        private static void AddParagraph(StackPanel host, string key)
        {
            host.Children.Add(new TextBlock
            {
                Text = Loc.Get(key),
                Style = FindStyle("HelpManualBody"),
                Margin = new Thickness(0, 0, 0, 8),
            });
        }

        /// <summary>
        /// Puts the items in a nested panel indented 22 units; blank keys are skipped, but the
        /// panel is still added when every key is blank.
        /// </summary>
        private static void AddBullets(StackPanel host, params string[] keys)
        {
            var list = new StackPanel { Margin = new Thickness(22, 0, 0, 8) };
            foreach (var key in keys)
            {
                if (string.IsNullOrWhiteSpace(key))
                    continue;

                list.Children.Add(new TextBlock
                {
                    Text = "• " + Loc.Get(key),
                    Style = FindStyle("HelpManualBody"),
                    Margin = new Thickness(0, 4, 0, 4),
                });
            }

            host.Children.Add(list);
        }

        /// <summary>
        /// Code text sits in a padded ContentCard border and wraps, so long commands break across
        /// lines instead of being cut off.
        /// </summary>
        private static void AddCode(StackPanel host, string key)
        {
            var border = new Border
            {
                Style = FindStyle("ContentCard"),
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(12),
            };
            border.Child = new TextBlock
            {
                Text = Loc.Get(key),
                Style = FindStyle("HelpManualCode"),
                TextWrapping = TextWrapping.Wrap,
            };
            host.Children.Add(border);
        }

        /// <summary>
        /// Same card as AddCode but with body styling and a 12-unit top margin that separates the
        /// note from the last section.
        /// </summary>
        private static void AddNote(StackPanel host, string key)
        {
            var card = new Border
            {
                Style = FindStyle("ContentCard"),
                Margin = new Thickness(0, 12, 0, 0),
                Padding = new Thickness(14, 10, 14, 10),
            };
            card.Child = new TextBlock
            {
                Text = Loc.Get(key),
                Style = FindStyle("HelpManualBody"),
                TextWrapping = TextWrapping.Wrap,
            };
            host.Children.Add(card);
        }
    }
}
