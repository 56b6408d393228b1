using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Reliquary.Views;

public partial class VaultView : UserControl
{
    /// <summary>
    /// One server-side upload in progress: its text, muted and wrapped.
    /// </summary>
    private static Control BuildNoticeItem()
    {
        var text = new TextBlock { FontSize = 12, FontStyle = FontStyle.Italic, TextWrapping = TextWrapping.Wrap };
        text.Classes.Add("muted");
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    }

    /// <summary>
    /// A folder in the tree: icon and name, the current folder marked. The placeholder child that
    /// makes an unloaded folder expandable stays hidden.
    /// </summary>
    private static Control BuildFolderNode()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        panel.Bind(Visual.IsVisibleProperty, new Binding("!IsPlaceholder"));

        var icon = new PathIcon { Width = 13, Height = 13 };
        icon.Bind(PathIcon.DataProperty, new DynamicResourceExtension("IcoFolder"));
        panel.Children.Add(icon);

        var name = new TextBlock { FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.BindClass("current", new Binding("IsCurrent"), null!);
        panel.Children.Add(name);
        return panel;
    }

    /// <summary>
    /// A shared folder: as <see cref="BuildFolderNode"/>, plus the owner's login when it is known.
    /// </summary>
    private static Control BuildSharedFolderNode()
    {
        var panel = (StackPanel)BuildFolderNode();
        var owner = new TextBlock { FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
        owner.Classes.Add("label");
        owner.Bind(TextBlock.TextProperty, new Binding("OwnerLogin"));
        owner.Bind(Visual.IsVisibleProperty, new Binding("OwnerLogin") { Converter = StringConverters.IsNotNullOrEmpty });
        panel.Children.Add(owner);
        return panel;
    }
}
