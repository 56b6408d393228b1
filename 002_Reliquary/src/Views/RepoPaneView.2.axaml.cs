using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Reliquary.Views;

/// <summary>
/// One repo: a checkbox, its name, and a chip carrying the aggregate counts (<c>469/351/22</c>).
/// </summary>
public partial class RepoPaneView : UserControl
{
    /// <summary>
    /// Builds one row template; every binding is by path name, so the row's DataContext must expose
    /// IsSelected, Name, Counts and the three Has* flags, or the bindings stay empty.
    /// </summary>
    private static Control BuildRepoRow()
    {
        // The star column lets only the name shrink, so checkbox and chip keep full width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8,
        };

        var check = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(check, 0);
        // Two-way so ticking the box writes IsSelected back to the item.
        check.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        grid.Children.Add(check);

        var name = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var chip = new Border();
        Grid.SetColumn(chip, 2);
        chip.Classes.Add("chip");
        // Each flag toggles its own class independently, so a repo with both additions and
        // deletions carries add and del together; styles decide which colour wins.
        chip.BindClass("add", new Binding("HasAdditions"), null);
        chip.BindClass("del", new Binding("HasDeletions"), null);
        chip.BindClass("mod", new Binding("HasModifications"), null);

        var counts = new TextBlock();
        counts.Bind(TextBlock.TextProperty, new Binding("Counts"));
        chip.Child = counts;
        grid.Children.Add(chip);

        return grid;
    }
}
