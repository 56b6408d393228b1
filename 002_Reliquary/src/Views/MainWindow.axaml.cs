using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Reliquary.ViewModels;

namespace Reliquary.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        BuildLayout();
    }

    /// <summary>
    /// One line of text: an accented lead, a space, then the rest of the text.
    /// </summary>
    private static Control BuildServerChoiceItem()
    {
        var line = new TextBlock();

        var lead = new Run();
        lead.Bind(Run.TextProperty, new Binding("Indicator"));
        // A dynamic resource rather than a fixed brush, so the lead recolours when the AppAccent
        // resource changes at run time.
        lead.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("AppAccent"));
        line.Inlines!.Add(lead);

        // A separate literal run keeps the lead and the text apart even though both are bound.
        line.Inlines.Add(new Run(" "));

        var text = new Run();
        text.Bind(Run.TextProperty, new Binding("Name"));
        line.Inlines.Add(text);

        return line;
    }

    /// <summary>
    /// A title with an error line under it, shown only when there is an error.
    /// </summary>
    private static Control BuildRepoItem()
    {
        var panel = new StackPanel { Spacing = 1 };

        var title = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 13 };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(title);

        var error = new TextBlock { FontSize = 11 };
        error.Bind(TextBlock.TextProperty, new Binding("Note"));
        error.Classes.Add("danger");
        // Hides the line when Note is null or empty, so an entry without an error adds no blank
        // row.
        error.Bind(IsVisibleProperty, new Binding("Note") { Converter = StringConverters.IsNotNullOrEmpty });
        panel.Children.Add(error);

        return panel;
    }

    /// <summary>
    /// A branch row: icon, name (bold when current) and a "current" marker.
    /// </summary>
    private static Control BuildBranchItem()
    {
        // Auto,*,Auto keeps the icon and the marker at their natural width and gives the name all
        // the space left between them.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var icon = new PathIcon { Width = 12, Height = 12, Margin = new Avalonia.Thickness(0, 0, 7, 0) };
        Grid.SetColumn(icon, 0);
        icon.Bind(PathIcon.DataProperty, new DynamicResourceExtension("IcoBranch"));
        icon.Bind(PathIcon.ForegroundProperty, new DynamicResourceExtension("AppTextFaint"));
        row.Children.Add(icon);

        var name = new TextBlock { FontSize = 13 };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(TextBlock.FontWeightProperty, new Binding("IsCurrent") { Converter = UiConverters.BoldIf });
        row.Children.Add(name);

        var current = new TextBlock { Text = "текущая", FontSize = 11 };
        Grid.SetColumn(current, 2);
        current.Classes.Add("muted");
        // The marker shows only when IsCurrent is true, matching the bold name.
        current.Bind(IsVisibleProperty, new Binding("IsCurrent"));
        row.Children.Add(current);

        return row;
    }
}
