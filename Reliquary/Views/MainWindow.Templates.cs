#pragma warning disable 1591
namespace Reliquary.Views
{
    public partial class MainWindow : global::Avalonia.Controls.Window 
    {
        private static global::Avalonia.Controls.Control BuildTransferItem()
        {
            var panel = new global::Avalonia.Controls.Border();
            panel.Classes.Add("panel");
            panel.Padding = new global::Avalonia.Thickness(10.0, 8.0, 10.0, 8.0);
            panel.Margin = new global::Avalonia.Thickness(0.0, 0.0, 0.0, 6.0);

            var grid = new global::Avalonia.Controls.Grid();
            grid.ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions
            {
                // The star column takes whatever width the Auto button column leaves, so the
                // text and progress bar shrink first when the panel narrows.
                new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1.0, global::Avalonia.Controls.GridUnitType.Star)), new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto))
            };
            grid.RowDefinitions = new global::Avalonia.Controls.RowDefinitions
            {
                new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto)), new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto)), new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto))
            };
            panel.Child = grid;

            var title = new global::Avalonia.Controls.TextBlock();
            grid.Children.Add(title);
            global::Avalonia.Controls.Grid.SetRow(title, 0);
            global::Avalonia.Controls.Grid.SetColumn(title, 0);
            title.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Data.Binding("Label"));
            title.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
            title.FontSize = 13.0;
            // Trimming stops a long title from pushing against the button column.
            title.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;

            var cancelButton = new global::Avalonia.Controls.Button();
            grid.Children.Add(cancelButton);
            global::Avalonia.Controls.Grid.SetRow(cancelButton, 0);
            global::Avalonia.Controls.Grid.SetColumn(cancelButton, 1);
            // Spanning all three rows in the Auto column keeps the button vertically centred
            // beside the whole block, and it never widens any single row.
            global::Avalonia.Controls.Grid.SetRowSpan(cancelButton, 3);
            cancelButton.Content = "Прервать";
            cancelButton.Classes.Add("danger");
            cancelButton.Margin = new global::Avalonia.Thickness(10.0, 0.0, 0.0, 0.0);
            cancelButton.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            cancelButton.Bind(global::Avalonia.Controls.Button.CommandProperty, new global::Avalonia.Data.Binding("CancelCommand"));
            // Enablement comes from CanCancel, not from the command, so the button is
            // disabled whenever that flag is false.
            cancelButton.Bind(global::Avalonia.Input.InputElement.IsEnabledProperty, new global::Avalonia.Data.Binding("CanCancel"));

            var progressBar = new global::Avalonia.Controls.ProgressBar();
            grid.Children.Add(progressBar);
            global::Avalonia.Controls.Grid.SetRow(progressBar, 1);
            global::Avalonia.Controls.Grid.SetColumn(progressBar, 0);
            progressBar.Minimum = 0.0;
            // Percent is read as a percentage, so a value of 42 fills 42% of the bar. Values
            // outside 0–100 are clamped by the range.
            progressBar.Maximum = 100.0;
            progressBar.Height = 8.0;
            progressBar.Margin = new global::Avalonia.Thickness(0.0, 6.0, 0.0, 4.0);
            progressBar.Bind(global::Avalonia.Controls.Primitives.RangeBase.ValueProperty, new global::Avalonia.Data.Binding("Percent"));
            // While Indeterminate is true, the bar animates and ignores Percent.
            progressBar.Bind(global::Avalonia.Controls.ProgressBar.IsIndeterminateProperty, new global::Avalonia.Data.Binding("Indeterminate"));

            var status = new global::Avalonia.Controls.TextBlock();
            grid.Children.Add(status);
            global::Avalonia.Controls.Grid.SetRow(status, 2);
            global::Avalonia.Controls.Grid.SetColumn(status, 0);
            status.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Data.Binding("Detail"));
            status.Classes.Add("label");
            status.FontSize = 11.0;
            // Wrapping lets a long status message grow its Auto row instead of being cut off.
            status.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;

            return panel;
        }

        /// <summary>
        /// Each call returns a new view, so instances are never shared between hosts.
        /// </summary>
        private static global::Avalonia.Controls.Control BuildRepoPane()
        {
            return new global::Reliquary.Views.RepoPaneView();
        }

        private static global::Avalonia.Controls.Control BuildVaultPane()
        {
            return new global::Reliquary.Views.VaultView();
        }
    }
}
#pragma warning restore 1591
