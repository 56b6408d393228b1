using Avalonia.Controls;

namespace Reliquary.Views;

public partial class VaultVersionConflictWindow : Window
{
    /// <summary>
    /// Stays false unless the confirm button is clicked; closing the window any other way,
    /// including the title bar, reads as cancelled.
    /// </summary>
    public bool Confirmed { get; private set; }
    /// <summary>
    /// Never null: an empty box yields "", so callers cannot tell an untouched field from a cleared
    /// one.
    /// </summary>
    public string VersionTitle => this.FindControl<TextBox>("TitleBox")!.Text ?? "";
    public string VersionDescription => this.FindControl<TextBox>("DescriptionBox")!.Text ?? "";

    /// <summary>
    /// Parameterless constructor, for the XAML designer and loader; the message then shows an
    /// empty file name.
    /// </summary>
    public VaultVersionConflictWindow() : this("") { }

    public VaultVersionConflictWindow(string fileName)
    {
        InitializeComponent();
        this.FindControl<TextBlock>("MessageText")!.Text =
            $"Файл «{fileName}» уже есть в этой папке. Загрузить как новую версию?";
        this.FindControl<Button>("CancelBtn")!.Click += (_, _) => Close();
        this.FindControl<Button>("ConfirmBtn")!.Click += (_, _) => { Confirmed = true; Close(); };
    }
}
