/*
 * Presents one file version as a list row with a label and a size-and-date subtitle, plus editable
 * title and description fields seeded from that version.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Reliquary.Core.Dto;

namespace Reliquary.Shared.ViewModels;

public sealed partial class VaultVersionRowViewModel : ObservableObject
{
    public VaultVersionInfo Version { get; }

    public VaultVersionRowViewModel(VaultVersionInfo v)
    {
        Version = v;
        // Edits change only these fields; Label and Sub keep reading the original Version.
        _titleEdit = v.Title;
        _descriptionEdit = v.Description;
    }

    public string Label => string.IsNullOrWhiteSpace(Version.Title)
        ? $"v{Version.VersionNumber}"
        : $"v{Version.VersionNumber} — {Version.Title}";

    public string Sub => VaultViewModel.HumanSize(Version.Size) + " · " + Version.CreatedAt;

    [ObservableProperty] private string _titleEdit;
    [ObservableProperty] private string _descriptionEdit;
}
