/*
 * Static value converters for bindings. One turns a bool into a font weight, the other turns a
 * resource key into an icon geometry.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Reliquary.ViewModels;

public static class UiConverters
{
    public static readonly IValueConverter BoldIf = new FuncValueConverter<bool, FontWeight>(b => b ? FontWeight.SemiBold : FontWeight.Normal);

    // иконки — StreamGeometry из ресурсов приложения по ключу (IcoX)
    public static readonly IValueConverter Icon = new FuncValueConverter<string, Geometry>(key =>
    {
        var app = Avalonia.Application.Current;
        // A null or unknown key falls back to IcoSync. If that is also missing, or the resource is
        // not a Geometry, the binding gets null.
        if (app is not null
            && (app.TryFindResource(key ?? "IcoSync", out var r)
                || app.TryFindResource("IcoSync", out r)))
            return r as Geometry;
        return null;
    });
}
