namespace Reliquary.Shared.Text;

/// <summary>Одна строка <em>unified diff</em>: <paramref name="Kind"/> —
/// <c>"added"</c>/<c>"removed"</c>/<c>"meta"</c> (служебная шапка <c>---</c>/<c>+++</c>/<c>@@</c>) или
/// <c>""</c> (без изменений) — для покраски в UI.</summary>
public sealed record DiffLineInfo(string Kind, string Text)
{
    /// <summary>
    /// Kind is compared as an exact, case-sensitive string. Any other value counts as context.
    /// </summary>
    public bool IsAdded => Kind == "added";
    public bool IsRemoved => Kind == "removed";
    public bool IsMeta => Kind == "meta";
}
