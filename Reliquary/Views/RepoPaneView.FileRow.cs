using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Reliquary.Views;

/// <summary>
/// One changed file: a checkbox, its path, and a chip carrying its status letter (<c>A</c>, <c>M</c>, <c>D</c>).
/// </summary>
public partial class RepoPaneView : UserControl
{
    /// <summary>
    /// Builds one row template; every binding is by path name, so the row's DataContext must expose
    /// IsChecked, Display, Status and the three Is* flags, or the bindings stay empty.
    /// </summary>
    private static Control BuildFileRow()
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
        // Two-way so ticking the box writes IsChecked back to the item.
        check.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
        grid.Children.Add(check);

        var name = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Display"));
        grid.Children.Add(name);

        var chip = new Border();
        Grid.SetColumn(chip, 2);
        chip.Classes.Add("chip");
        // Each flag toggles its own class independently; a status sets at most one of them.
        chip.BindClass("add", new Binding("IsAdded"), null);
        chip.BindClass("del", new Binding("IsDeleted"), null);
        chip.BindClass("mod", new Binding("IsModified"), null);

        var statusLetter = new TextBlock();
        statusLetter.Bind(TextBlock.TextProperty, new Binding("Status"));
        chip.Child = statusLetter;
        grid.Children.Add(chip);

        return grid;
    }
}
