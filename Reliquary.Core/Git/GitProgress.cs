using System.Text.RegularExpressions;

namespace Reliquary.Core.Git;

/// <summary>
/// прогресс длительной git-команды, разобранный из её строки stderr: этап операции, проценты, счётчик объектов, объём данных и скорость
/// </summary>
/// <param name="Stage">этап операции</param>
/// <param name="Remote">строка пришла из git-сервера</param>
/// <param name="Percent">процент завершённости этапа или -1, если не известен</param>
/// <param name="Current">количество обработанных объектов, если он известен</param>
/// <param name="Total">всего объектов или 0, когда git не знает итога на этом этапе</param>
/// <param name="Bytes">объём переданных данных в виде, который отдаёт git</param>
/// <param name="Rate">скорость передачи данных</param>
/// <param name="Done">этап закончен</param>
public sealed record GitProgress(string Stage, bool Remote, int Percent,
    long Current, long Total, string Bytes, string Rate, bool Done)
{
    /// <summary>
    /// Anchored only at the start, so a carriage-return-joined stderr chunk must be split into
    /// lines before parsing; the optional "remote: " prefix is what sets Remote.
    /// </summary>
    private static readonly Regex Re = new(
        @"^(?<remote>remote: )?" +
        @"(?<stage>Enumerating objects|Counting objects|Compressing objects|" +
        @"Writing objects|Receiving objects|Resolving deltas|Updating files|" +
        @"Checking out files|Unpacking objects|Finding sources|" +
        @"Filtering content|Checking connectivity):\s*" +
        @"(?:(?<pct>\d+)% \((?<cur>\d+)/(?<tot>\d+)\)|(?<cnt>\d+))?" +
        @"(?:, (?<bytes>[\d.]+ (?:[KMGT]?i?B|bytes?))(?: \| (?<rate>[\d.]+ (?:[KMGT]?i?B|bytes?)/s))?)?" +
        @"(?<done>, done\.)?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// пытается разобрать строку stderr как прогресс git и возвращает результат без исключений
    /// </summary>
    public static bool TryParse(string line, out GitProgress? progress)
    {
        // Trimming lets lines with leading spaces or trailing carriage returns still match the
        // anchored pattern.
        var m = Re.Match(line.Trim());
        if (!m.Success) { progress = null; return false; }

        // The groups hold only ASCII digits, so Parse cannot fail on format, but a value beyond
        // int or long range would still throw.
        var pct = m.Groups["pct"].Success ? int.Parse(m.Groups["pct"].Value) : -1;
        // A bare counter like "Enumerating objects: 1234" fills cnt instead of cur, so both feed
        // Current; with neither, Current is 0.
        long cur = m.Groups["cur"].Success ? long.Parse(m.Groups["cur"].Value)
            : m.Groups["cnt"].Success ? long.Parse(m.Groups["cnt"].Value) : 0;
        long tot = m.Groups["tot"].Success ? long.Parse(m.Groups["tot"].Value) : 0;
        var done = m.Groups["done"].Success;

        // "Enumerating objects: 1234, done." — счётчик без процентов:
        // при done=true итог равен текущему значению, если git его не напечатал
        if (done && pct < 0 && tot == 0) tot = cur;

        // A finished stage reports at least 100: "Counting objects: 57, done." has no percent, so
        // -1 becomes 100, while a printed 100 stays 100.
        progress = new GitProgress(
            m.Groups["stage"].Value, m.Groups["remote"].Success,
            done ? Math.Max(pct, 100) : pct, cur, tot,
            m.Groups["bytes"].Value, m.Groups["rate"].Value, done);
        return true;
    }

    /// <summary>
    /// возвращает название текущего этапа на русском языке
    /// </summary>
    public string StageRu => Stage switch
    {
        "Enumerating objects" => "перечисление объектов",
        "Counting objects" => "подсчёт объектов",
        "Compressing objects" => "сжатие объектов",
        "Writing objects" => "отправка объектов",
        "Receiving objects" => "получение объектов",
        "Resolving deltas" => "распаковка дельт",
        "Updating files" => "обновление файлов",
        "Checking out files" => "извлечение файлов",
        "Unpacking objects" => "распаковка объектов",
        "Finding sources" => "поиск источников",
        "Filtering content" => "фильтрация содержимого",
        "Checking connectivity" => "проверка связности",
        _ => Stage.ToLowerInvariant(),
    };

    /// <summary>
    /// подпись для человека: что сейчас происходит — этап в самом репозитории или этап на git-сервере
    /// </summary>
    public string Label => Remote ? $"сервер: {StageRu}" : StageRu;

    /// <summary>
    /// то, что к подписи приписывается: счётчик объектов, объём данных и скорость
    /// </summary>
    public string Detail
    {
        // Built on every read, so callers that show it often should cache the string.
        get
        {
            var parts = new List<string>(3);
            // With a known total the counter reads "12/40"; with only a count it reads "57"; a
            // zero count is left out.
            if (Total > 0) parts.Add($"{Current}/{Total}");
            else if (Current > 0) parts.Add(Current.ToString());
            if (Bytes.Length > 0) parts.Add(Bytes);
            if (Rate.Length > 0) parts.Add(Rate);
            // Empty when nothing is known, which Describe relies on to avoid a trailing separator.
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// текст одной строки прогресса, например &quot;сервер: получение объектов: 34 % · 12/40 · 1.2 MiB · 1.0 MiB/s&quot;
    /// </summary>
    public string Describe()
    {
        // A percent of -1 means unknown, so only the label is shown, e.g. "подсчёт объектов · 57".
        var head = Percent >= 0 ? $"{Label}: {Percent} %" : Label;
        var d = Detail;
        return d.Length > 0 ? $"{head} · {d}" : head;
    }
}
