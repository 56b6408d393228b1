/*
 * Sets the running Avalonia application's theme variant from a theme name. Names other than light
 * and dark map to the system default.
 */
using Avalonia.Styling;
using Reliquary.Shared.Platform;

namespace Reliquary.Services;

public sealed class AvaloniaThemeApplier : IThemeApplier
{
    public void Apply(string theme)
    {
        var app = Avalonia.Application.Current;
        // Does nothing before the application exists.
        if (app is not null)
            app.RequestedThemeVariant = ThemeFor(theme);
    }

    // "" (системная тема) → Default
    private static ThemeVariant ThemeFor(string t) => t switch
    {
        "light" => ThemeVariant.Light,
        "dark" => ThemeVariant.Dark,
        _ => ThemeVariant.Default,
    };
}
