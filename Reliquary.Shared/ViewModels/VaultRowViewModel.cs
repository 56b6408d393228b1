/*
 * Wraps one vault node as a list row, deriving its title, subtitle and delete label from the
 * node's kind and current version; sharing shows only for folders whose owner matches the current
 * login.
 */
using Reliquary.Core.Dto;

namespace Reliquary.Shared.ViewModels;

public sealed class VaultRowViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public VaultNodeInfo Node { get; }
    public bool IsFolder => Node.Kind == "folder";
    public bool ShowShare { get; }

    public VaultRowViewModel(VaultNodeInfo node, string currentLogin)
    {
        Node = node;
        ShowShare = IsFolder && node.OwnerLogin == currentLogin;
    }

    public string Title => IsFolder ? $"{Node.Name}/" : Node.Name;
    public string Sub => IsFolder
        ? "папка"
        : $"v{Node.CurrentVersion?.VersionNumber ?? 0} · {VaultViewModel.HumanSize(Node.CurrentVersion?.Size ?? 0)}";
    public string DeleteLabel => IsFolder ? "Удалить папку" : "Удалить файл";
}
