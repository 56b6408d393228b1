namespace Reliquary.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

public partial class RepoPaneView : UserControl
{
    /// <summary>
    /// Item template for an issue list entry: a bold title line, then a horizontal row
    /// holding the state and a muted detail.
    /// </summary>
    private static Control BuildIssueRow()
    {
        var root = new StackPanel
        {
            Spacing = 1
        };

        var titleText = new TextBlock();
        root.Children.Add(titleText);
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        titleText.FontWeight = FontWeight.SemiBold;
        titleText.FontSize = 13;
        titleText.TextTrimming = TextTrimming.CharacterEllipsis;

        var detailRow = new StackPanel();
        root.Children.Add(detailRow);
        detailRow.Orientation = Orientation.Horizontal;
        detailRow.Spacing = 8;

        var statusText = new TextBlock();
        detailRow.Children.Add(statusText);
        statusText.Bind(TextBlock.TextProperty, new Binding("StateLabel"));
        statusText.FontSize = 11;
        // The "ok" and "danger" classes are bound to IsOpen and its negation, so exactly one
        // applies whenever IsOpen resolves to a boolean. Styles keyed on these classes give
        // the healthy or danger colour.
        statusText.BindClass("ok", new Binding("IsOpen"), null);
        statusText.BindClass("danger", new Binding("!IsOpen"), null);

        var detailText = new TextBlock();
        detailRow.Children.Add(detailText);
        detailText.Bind(TextBlock.TextProperty, new Binding("Sub"));
        detailText.Classes.Add("muted");
        detailText.FontSize = 11;

        return root;
    }

    /// <summary>
    /// Diff line template. The add, del and meta classes are bound independently, so if more
    /// than one flag is true, more than one class applies and the style order in the stylesheet
    /// decides the look.
    /// </summary>
    private static Control BuildDiffLine()
    {
        var line = new TextBlock();
        line.Classes.Add("diffline");
        line.BindClass("add", new Binding("IsAdd"), null);
        line.BindClass("del", new Binding("IsDel"), null);
        line.BindClass("meta", new Binding("IsMeta"), null);
        line.Bind(TextBlock.TextProperty, new Binding("Text"));
        return line;
    }

    /// <summary>
    /// Comment panel template. AuthorLogin and CreatedAt sit in one horizontal row, which does
    /// not wrap, so a long author name or date can extend past the panel width.
    /// </summary>
    private static Control BuildCommentRow()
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

        var authorText = new TextBlock();
        headerRow.Children.Add(authorText);
        authorText.Bind(TextBlock.TextProperty, new Binding("AuthorLogin"));
        authorText.FontWeight = FontWeight.SemiBold;
        authorText.FontSize = 12;

        var dateText = new TextBlock();
        headerRow.Children.Add(dateText);
        dateText.Bind(TextBlock.TextProperty, new Binding("CreatedAt"));
        dateText.Classes.Add("muted");
        dateText.FontSize = 11;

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
