namespace Reliquary.ViewModels;

/// Строка diff (Kind: "add" | "del" | "meta" и т. п.). Цвет задаёт view по свойствам.
public sealed record DiffLine(string Kind, string Text)
{
    public bool IsAdd => Kind == "add";
    public bool IsDel => Kind == "del";
    public bool IsMeta => Kind == "meta";
}
