using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Reliquary.Core;
using Reliquary.Shared.Services;
using Reliquary.Shared.ViewModels;

namespace Reliquary.Views;

public partial class ShareFolderWindow : Window
{
    public ShareFolderWindow()
    {
        InitializeComponent();
        this.FindControl<Button>("CloseBtn")!.Click += (_, _) => Close();
        this.FindControl<Button>("CopyBtn")!.Click += OnCopy;
    }

    /// <summary>
    /// The parameterless constructor wires the buttons; this one adds the view model as
    /// DataContext.
    /// </summary>
    public ShareFolderWindow(AppServices svc, ServerRef server, long nodeId, string folderName) : this()
    {
        DataContext = new ShareFolderViewModel(svc, server, nodeId, folderName);
    }

    private async void OnCopy(object? s, RoutedEventArgs e)
    {
        // The box is bound to NewUrl and shown only while that is non-empty, so an empty value
        // means nothing to copy.
        var url = this.FindControl<TextBox>("UrlBox")!.Text;
        if (string.IsNullOrEmpty(url)) return;
        // The clipboard can be absent when the window has no top level, in which case copying is
        // skipped silently.
        var clip = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clip is not null) await clip.SetTextAsync(url);
    }
}
