/*
 * Keeps an ordered list of page objects whose last entry is the current page. It raises change
 * notifications for Current, CanGoBack and Depth after every Push, every successful Pop and every
 * non-empty Clear. Pages that implement IDisposable are disposed when they leave through Pop or
 * Clear.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Reliquary.Shared.Navigation;

/// <summary>
/// Стек экранов. Текущий экран — верх стека.
/// </summary>
public sealed class NavigationStack : ObservableObject
{
    private readonly List<object> _pages = new();

    public object Current => _pages.Count > 0 ? _pages[^1] : null;
    public bool CanGoBack => _pages.Count > 0;
    public int Depth => _pages.Count;

    public void Push(object page)
    {
        _pages.Add(page);
        Changed();
    }

    public bool Pop()
    {
        // Popping an empty stack returns false and raises no notification.
        if (_pages.Count == 0) return false;
        var removed = _pages[^1];
        _pages.RemoveAt(_pages.Count - 1);
        (removed as IDisposable)?.Dispose();
        Changed();
        return true;
    }

    public void Clear()
    {
        if (_pages.Count == 0) return;
        // Disposal runs from the bottom page up to the current one, before the list is emptied.
        foreach (var page in _pages) (page as IDisposable)?.Dispose();
        _pages.Clear();
        Changed();
    }

    private void Changed()
    {
        OnPropertyChanged(nameof(Current));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(Depth));
    }
}
