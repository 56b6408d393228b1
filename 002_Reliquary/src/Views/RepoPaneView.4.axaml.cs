namespace Reliquary.Views;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

public partial class RepoPaneView : UserControl
{
    private partial class XamlClosure_6
    {
        /// <summary>
        /// Item template for a repository list entry: a bold name line, then a horizontal row
        /// holding the status and a muted detail. The serviceProvider argument is not used.
        /// </summary>
        public static object Build_3(IServiceProvider serviceProvider)
        {
            var root = new StackPanel
            {
                Spacing = 1
            };

            var nameText = new TextBlock();
            root.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.FontWeight = FontWeight.SemiBold;
            nameText.FontSize = 13;
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;

            var detailRow = new StackPanel();
            root.Children.Add(detailRow);
            detailRow.Orientation = Orientation.Horizontal;
            detailRow.Spacing = 8;

            var statusText = new TextBlock();
            detailRow.Children.Add(statusText);
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            statusText.FontSize = 11;
            // The "ok" and "danger" classes are bound to IsClean and its negation, so exactly one
            // applies whenever IsClean resolves to a boolean. Styles keyed on these classes give
            // the healthy or danger colour.
            statusText.BindClass("ok", new Binding("IsClean"), null);
            statusText.BindClass("danger", new Binding("!IsClean"), null);

            var detailText = new TextBlock();
            detailRow.Children.Add(detailText);
            detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
            detailText.Classes.Add("muted");
            detailText.FontSize = 11;

            return root;
        }

        /// <summary>
        /// Diff line template. The add, del and meta classes are bound independently, so if more
        /// than one flag is true, more than one class applies and the style order in the stylesheet
        /// decides the look.
        /// </summary>
        public static object Build_4(IServiceProvider serviceProvider)
        {
            var line = new TextBlock();
            line.Classes.Add("diffline");
            line.BindClass("add", new Binding("IsAdded"), null);
            line.BindClass("del", new Binding("IsRemoved"), null);
            line.BindClass("meta", new Binding("IsMeta"), null);
            line.Bind(TextBlock.TextProperty, new Binding("Text"));
            return line;
        }

        /// <summary>
        /// Info panel template. Both Title and Detail sit in one horizontal row, which does not
        /// wrap, so a long note can extend past the panel width.
        /// </summary>
        public static object Build_5(IServiceProvider serviceProvider)
        {
            var panel = new Border();
            panel.Classes.Add("panel");
            panel.Padding = new Thickness(10, 10, 10, 10);
            panel.Margin = new Thickness(0, 0, 0, 8);

            var content = new StackPanel();
            panel.Child = content;
            content.Spacing = 4;

            var headerRow = new StackPanel();
            content.Children.Add(headerRow);
            headerRow.Orientation = Orientation.Horizontal;
            headerRow.Spacing = 8;

            var titleText = new TextBlock();
            headerRow.Children.Add(titleText);
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.FontWeight = FontWeight.SemiBold;
            titleText.FontSize = 12;

            var noteText = new TextBlock();
            headerRow.Children.Add(noteText);
            noteText.Bind(TextBlock.TextProperty, new Binding("Detail"));
            noteText.Classes.Add("muted");
            noteText.FontSize = 11;

            // A SelectableTextBlock lets the user select and copy the body text, and TextWrapping
            // keeps long bodies inside the panel width.
            var bodyText = new SelectableTextBlock();
            content.Children.Add(bodyText);
            bodyText.Bind(TextBlock.TextProperty, new Binding("Body"));
            bodyText.TextWrapping = TextWrapping.Wrap;
            bodyText.FontSize = 13;

            return panel;
        }
    }
}
