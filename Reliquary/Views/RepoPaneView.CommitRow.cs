using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Reliquary.Views;

public partial class RepoPaneView : UserControl
{
    /// <summary>
    /// One history row: the graph lanes through this commit, then its message, author, date and
    /// short SHA, with the branch tips under them.
    /// </summary>
    private static Control BuildCommitRow()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        // The lanes come from the pane's Graph, so the row looks the view model up on the view.
        var graph = new CommitGraphControl { VerticalAlignment = VerticalAlignment.Stretch };
        Grid.SetColumn(graph, 0);
        graph.Bind(CommitGraphControl.RowShaProperty, new Binding("Sha"));
        graph.Bind(CommitGraphControl.GraphProperty, new Binding("DataContext.Graph")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(RepoPaneView) }
        });
        grid.Children.Add(graph);

        // Commit info: message, author, short SHA + date
        var info = new StackPanel { Margin = new Thickness(8, 3, 0, 3), Spacing = 2 };
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var subject = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeight.SemiBold, FontSize = 13 };
        subject.Bind(TextBlock.TextProperty, new Binding("Subject"));
        info.Children.Add(subject);

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        info.Children.Add(meta);
        var author = new TextBlock { Classes = { "muted", "mono" }, FontSize = 11 };
        author.Bind(TextBlock.TextProperty, new Binding("Author"));
        meta.Children.Add(author);
        var when = new TextBlock { Classes = { "muted" }, FontSize = 11 };
        when.Bind(TextBlock.TextProperty, new Binding("When"));
        meta.Children.Add(when);
        var sha = new TextBlock { Classes = { "muted" }, FontSize = 11 };
        sha.Bind(TextBlock.TextProperty, new Binding("ShortSha"));
        meta.Children.Add(sha);

        var tips = new TextBlock { FontSize = 11 };
        tips.Bind(TextBlock.TextProperty, new Binding("Tips"));
        tips.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppAccent"));
        tips.Bind(Visual.IsVisibleProperty, new Binding("HasTips"));
        info.Children.Add(tips);

        return grid;
    }
}
