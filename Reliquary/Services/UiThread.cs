/*
 * Runs an action inline when already on the UI thread or when no application exists; otherwise
 * posts it to the UI thread.
 */
using Avalonia.Threading;

namespace Reliquary.Services;

public static class UiThread
{
    public static void Run(Action action)
    {
        if (Avalonia.Application.Current is null || Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }
}
