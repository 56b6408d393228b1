using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;

namespace Reliquary.Shared.ViewModels;

/// The observable spine every screen shares: busy/error state and one rule for how
/// an operation's failure is presented. Kept free of UI types so it
/// unit-tests with no Avalonia.
public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _busy;

    [RelayCommand]
    private void DismissError() => Error = null;

    /// Runs a user-intent operation under the shared error/busy contract: clears the stale
    /// error, holds <see cref="Busy"/> for the duration, presents a reliquary failure through
    /// <see cref="Error"/>, and reports whether it succeeded.
    /// A cancelled operation is reported as reverting, not as a failure.
    protected async Task<bool> RunGuarded(Func<Task> action)
    {
        // Cleared before the run so a message from an earlier attempt never sits beside a new
        // success.
        Error = null;
        Busy = true;
        try
        {
            // Every exception type ends in Error being set and false returned, so callers only
            // branch on the result.
            await action();
            return true;
        }
        catch (OperationCanceledException)
        {
            Error = "Операция прервана, ничего не сохранено.";
            return false;
        }
        catch (ApiException e)
        {
            Error = e.Message;
            return false;
        }
        catch (Exception e)
        {
            Error = e.Message;
            return false;
        }
        finally
        {
            // Reset in finally so a throw or cancel never leaves the screen stuck busy.
            Busy = false;
        }
    }
}
