using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Reliquary.Core;
using Reliquary.ViewModels;
namespace Reliquary.Views;
public partial class VaultView : UserControl {
  /// <summary>
  ///   Строка списка: заголовок полужирным и мелкая подпись под ним.
  /// </summary>
  static Control BuildVersionItem() {
    // Built in code, so the row binds to the Label and Sub of whatever item it displays.
    var panel = new StackPanel { Spacing = 1 };
    var title = new TextBlock();
    panel.Children.Add(title);
    title.Bind(TextBlock.TextProperty, new Binding("Label"));
    title.FontWeight = FontWeight.SemiBold;
    title.FontSize = 13;
    var caption = new TextBlock();
    panel.Children.Add(caption);
    caption.Bind(TextBlock.TextProperty, new Binding("Sub"));
    // The caption takes the shared "label" style class in addition to its own smaller size.
    caption.Classes.Add("label");
    caption.FontSize = 11;
    return panel;
  }
}
