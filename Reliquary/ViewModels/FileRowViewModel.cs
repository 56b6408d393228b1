/*
 * Wraps a FileChange as a checkable file-list row, deriving one status letter and reporting check
 * changes to the owner's callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Reliquary.Core.Git;

namespace Reliquary.ViewModels;

/// Строка списка файлов с чекбоксом.
public sealed partial class FileRowViewModel : ObservableObject
{
    private readonly Action<FileRowViewModel> _onToggle;

    public FileChange Change { get; }

    [ObservableProperty] private bool _isChecked;

    public FileRowViewModel(FileChange c, bool isChecked, Action<FileRowViewModel> onToggle)
    {
        Change = c;
        // Setting the field rather than the property keeps construction from firing the toggle
        // callback.
        _isChecked = isChecked;
        _onToggle = onToggle;
    }

    public string Path => Change.Path;
    public string Display => Change.Display;
    public bool Untracked => Change.Kind == ChangeKind.Untracked;

    public char Status
    {
        get
        {
            if (Untracked) return 'A';
            // Untracked counts as added; otherwise X wins unless it is blank or '?', so X=' ',
            // Y='M' gives 'M'.
            return Change.X is ' ' or '?' ? Change.Y : Change.X;
        }
    }

    public bool IsAdded => Status == 'A';
    public bool IsDeleted => Status == 'D';
    public bool IsModified => Status is 'M' or 'T';

    partial void OnIsCheckedChanged(bool value) => _onToggle(this);
}
