using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Reliquary.Shared.ViewModels.Mobile;

/// One row of an action sheet: a label and what it does.
public sealed record SheetAction(string Label, Func<Task> Run, bool Danger = false);

/// The mobile CRUD/confirm surface: a titled bottom sheet with action rows (pick a ref, a
/// release asset, …) and/or a confirm-with-input step (rename, description, restore
/// message). The sheet closes itself before an action runs.
public sealed partial class ActionSheetViewModel : ObservableObject
{
    public string Title { get; init; } = "";
    public string? Message { get; init; }
    public List<SheetAction> Actions { get; init; } = [];

    /// Label of the text field shown when <see cref="HasInput"/> is set;
    /// <see cref="OnConfirm"/> receives the field's value.
    public string InputLabel { get; init; } = "";

    public bool HasInput { get; init; }
    public bool InputIsPassword { get; init; }
    public string? ConfirmLabel { get; init; }
    public bool ConfirmDanger { get; init; }
    public Func<string, Task>? OnConfirm { get; init; }

    [ObservableProperty]
    private string _input = "";

    [ObservableProperty]
    private string? _error;

    public bool HasActions => Actions.Count > 0;
    /// <summary>
    /// A confirm button exists only when a label is given, whatever OnConfirm holds.
    /// </summary>
    public bool HasConfirm => ConfirmLabel != null;

    /// Set by the host to close the sheet.
    public Action? Close { get; set; }

    [RelayCommand]
    private async Task RunAction(SheetAction action)
    {
        // The sheet is closed before the action awaits, so an action that opens another sheet or
        // fails does not leave this one showing.
        Close?.Invoke();
        await action.Run();
    }

    [RelayCommand]
    private async Task Confirm()
    {
        // With no confirm handler, confirming acts like cancel.
        if (OnConfirm is null)
        {
            Close?.Invoke();
            return;
        }
        try
        {
            // Close runs only after OnConfirm completes; if it throws, the sheet and the typed
            // input stay.
            await OnConfirm(Input);
            Close?.Invoke();
        }
        catch (Exception e)
        {
            // Keep the sheet open so the field isn't lost, and surface why it failed.
            Error = e.Message;
        }
    }

    [RelayCommand]
    private void Cancel() => Close?.Invoke();
}
