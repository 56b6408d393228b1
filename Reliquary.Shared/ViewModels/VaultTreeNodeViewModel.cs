using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Reliquary.Core.Dto;

namespace Reliquary.Shared.ViewModels;

public sealed partial class VaultTreeNodeViewModel : ObservableObject
{
    private readonly Func<long, Task<List<VaultNodeInfo>>>? _fetchFolders;
    private bool _loaded;

    public VaultTreeNodeViewModel(long id, string name, string ownerLogin,
        Func<long, Task<List<VaultNodeInfo>>> fetchFolders)
    {
        Id = id; Name = name; OwnerLogin = ownerLogin; _fetchFolders = fetchFolders;
        // A placeholder child makes the node look expandable before its subfolders are fetched. It
        // is replaced on the first load.
        Children.Add(new VaultTreeNodeViewModel()); // пустой плейсхолдер
    }

    private VaultTreeNodeViewModel() { IsPlaceholder = true; Name = "…"; }

    public bool IsPlaceholder { get; }
    public long Id { get; }
    public string Name { get; }
    public string OwnerLogin { get; }
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isCurrent;
    public ObservableCollection<VaultTreeNodeViewModel> Children { get; } = new();

    /// <summary>
    /// Only the first expand starts a load (or the next one, after a failed load). Later expands
    /// reuse the children until Invalidate runs.
    /// </summary>
    partial void OnIsExpandedChanged(bool value) { if (value && !_loaded) _ = LoadAsync(); }

    public async Task LoadAsync()
    {
        if (_loaded || _fetchFolders == null) return;
        // The flag is set before the await, so a second call during the fetch returns at once.
        _loaded = true;
        List<VaultNodeInfo> folders;
        // A failed fetch leaves the placeholder and the node unloaded, so a later expand tries
        // again.
        try { folders = await _fetchFolders(Id); }
        catch { _loaded = false; return; }
        Children.Clear();
        foreach (var f in folders) Children.Add(new VaultTreeNodeViewModel(f.Id, f.Name, f.OwnerLogin, _fetchFolders));
    }

    /// <summary>Принудительно перегрузить children (после перемещения).</summary>
    public void Invalidate()
    {
        // A placeholder has no fetch function and is never reloaded.
        if (_fetchFolders == null) return;
        _loaded = false;
        Children.Clear();
        Children.Add(new VaultTreeNodeViewModel());
        // перегрузить, если папка раскрыта сейчас
        if (IsExpanded) _ = LoadAsync();
    }
}
