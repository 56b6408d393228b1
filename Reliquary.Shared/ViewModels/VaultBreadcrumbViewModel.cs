/*
 * Holds a fixed id and display name for one segment of the Vault explorer path; neither value
 * changes after construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;
using Reliquary.Core.Dto;
using Reliquary.Shared.Services;

namespace Reliquary.Shared.ViewModels;

/// <summary>A breadcrumb segment in the Vault explorer.</summary>
public sealed class VaultBreadcrumbViewModel(long id, string name) : ObservableObject
{
    public long Id { get; } = id;
    public string Name { get; } = name;
}
