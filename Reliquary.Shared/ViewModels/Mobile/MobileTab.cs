/*
 * Names the four tabs: repositories, vault, shared and settings.
 */
namespace Reliquary.Shared.ViewModels.Mobile;

public enum MobileTab { Repos, Vault, Shared, Settings }
