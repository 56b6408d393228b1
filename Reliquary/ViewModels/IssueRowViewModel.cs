/*
 * Presents an IssueInfo as a list row: open flag, Russian state label, and a subtitle of number,
 * author and comment count.
 */
using Reliquary.Core.Dto;

namespace Reliquary.ViewModels;

/// UI-обёртка над IssueInfo.
public sealed class IssueRowViewModel
{
    public IssueInfo Info { get; }

    public IssueRowViewModel(IssueInfo i) => Info = i;

    public int Number => Info.Number;
    public string Title => Info.Title;
    public bool IsOpen => Info.State == "open";
    public string StateLabel => IsOpen ? "открыта" : "закрыта";
    public string Sub => $"#{Number} · {Info.AuthorLogin} · {CommentsLabel(Info.Comments)}";

    private static string CommentsLabel(int n)
    {
        if (n == 0) return "без комментариев";
        // Picks the Russian plural form: 1 and 21 take the singular, 3 the few form, and 12 and 25
        // the many form.
        string word = (n % 10 == 1 && n % 100 != 11) ? "комментарий"
            : (n % 10 is >= 2 and <= 4 && !(n % 100 is >= 10 and <= 20)) ? "комментария"
            : "комментариев";
        return $"{n} {word}";
    }
}
