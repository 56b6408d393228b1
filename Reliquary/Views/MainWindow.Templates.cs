/*
 * Builds MainWindow controls in code rather than markup: a transfer row for one in-progress
 * operation, plus factories for the repository and vault panes. Every transfer-row binding has no
 * explicit source, so Label, CancelCommand, CanCancel, Percent, Indeterminate and Detail resolve
 * against whatever DataContext the row inherits. Until a DataContext with those properties is set,
 * the row shows no data.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Reliquary.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each call creates a fresh control tree, so every transfer item gets its own controls.
        /// </summary>
        private static Control BuildTransferItem()
        {
            var panel = new Border();
            panel.Classes.Add("panel");
            panel.Padding = new Thickness(10.0, 8.0, 10.0, 8.0);
            panel.Margin = new Thickness(0.0, 0.0, 0.0, 6.0);

            var grid = new Grid();
            // The star column gives the title, bar and status all remaining width, while the auto
            // column shrinks to fit the cancel button.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)), new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
            };
            grid.RowDefinitions = new RowDefinitions
            {
                new RowDefinition(new GridLength(0.0, GridUnitType.Auto)), new RowDefinition(new GridLength(0.0, GridUnitType.Auto)), new RowDefinition(new GridLength(0.0, GridUnitType.Auto))
            };
            panel.Child = grid;

            var title = new TextBlock();
            grid.Children.Add(title);
            Grid.SetRow(title, 0);
            Grid.SetColumn(title, 0);
            title.Bind(TextBlock.TextProperty, new Binding("Label"));
            title.FontWeight = FontWeight.SemiBold;
            title.FontSize = 13.0;
            // Trimming keeps a long label on one line, ending in an ellipsis instead of wrapping.
            title.TextTrimming = TextTrimming.CharacterEllipsis;

            var cancelButton = new Button();
            grid.Children.Add(cancelButton);
            Grid.SetRow(cancelButton, 0);
            Grid.SetColumn(cancelButton, 1);
            // Spanning all three rows lets the vertical centering below place the button against
            // the whole item rather than the title row.
            Grid.SetRowSpan(cancelButton, 3);
            cancelButton.Content = "Прервать";
            cancelButton.Classes.Add("danger");
            cancelButton.Margin = new Thickness(10.0, 0.0, 0.0, 0.0);
            cancelButton.VerticalAlignment = VerticalAlignment.Center;
            cancelButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
            // Enablement comes from CanCancel, not from the command, so the button is
            // disabled whenever that flag is false.
            cancelButton.Bind(InputElement.IsEnabledProperty, new Binding("CanCancel"));

            var progressBar = new ProgressBar();
            grid.Children.Add(progressBar);
            Grid.SetRow(progressBar, 1);
            Grid.SetColumn(progressBar, 0);
            progressBar.Minimum = 0.0;
            // Percent is read as a percentage, so a value of 42 fills 42% of the bar. Values
            // outside 0–100 are clamped by the range.
            progressBar.Maximum = 100.0;
            progressBar.Height = 8.0;
            progressBar.Margin = new Thickness(0.0, 6.0, 0.0, 4.0);
            progressBar.Bind(RangeBase.ValueProperty, new Binding("Percent"));
            // While Indeterminate is true, the bar animates and ignores Percent.
            progressBar.Bind(ProgressBar.IsIndeterminateProperty, new Binding("Indeterminate"));

            var status = new TextBlock();
            grid.Children.Add(status);
            Grid.SetRow(status, 2);
            Grid.SetColumn(status, 0);
            status.Bind(TextBlock.TextProperty, new Binding("Detail"));
            // The "label" class lets styles that target that class apply to the detail text.
            status.Classes.Add("label");
            status.FontSize = 11.0;
            status.TextWrapping = TextWrapping.Wrap;

            return panel;
        }

        private static Control BuildRepoPane()
        {
            // A new instance is returned on each call, so callers never share one pane.
            return new RepoPaneView();
        }

        private static Control BuildVaultPane()
        {
            // As with the repository pane, every call yields a separate view.
            return new VaultView();
        }
    }
}
