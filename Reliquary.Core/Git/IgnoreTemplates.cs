/*
 * Suggests a .gitignore template for a Unity, Node.js or .NET project based on a folder's changed
 * paths and files on disk, and appends the chosen template to the root .gitignore. Detect reads
 * the current .gitignore and skips a template when a fragment of its key folder name already
 * appears there. Apply writes the template body after whatever the file already held.
 */
namespace Reliquary.Core.Git;

/// <summary>Шаблон .gitignore для типового проекта.</summary>
public sealed record IgnoreTemplate(string Id, string Title, string Suggestion, string Body, string Marker);

public static class IgnoreTemplates
{
    /// <summary>
    /// По списку изменённых файлов решает, какой шаблон предложить.
    /// </summary>
    public static IgnoreTemplate? Detect(string dir, IEnumerable<string> changedPaths)
    {
        // Materializes the sequence once, because Count is checked and Has may enumerate it
        // several times; a collection passed in is reused as is.
        IReadOnlyCollection<string> paths = changedPaths as IReadOnlyCollection<string> ?? changedPaths.ToList();
        // Matches only at the start of a path, ignoring case, so "library/a" counts but
        // "Assets/Library/a" does not.
        bool Has(string top) => paths.Any(p => p.StartsWith(top, StringComparison.OrdinalIgnoreCase));
        if (paths.Count == 0) return null;
        // A missing or unreadable .gitignore becomes "", so every check below treats it as not yet
        // ignored; the fragments "ibrary/" and "bj/" match both "Library/" and "[Ll]ibrary/",
        // "obj/" and "[Oo]bj/".
        var ignore = ReadIgnore(dir);

        // Проверяют ПО ПОРЯДКУ — иначе проект Unity, в котором кто-то просто держит node_modules
        // для инструментов, получит не свой шаблон, а «Node.js».
        if (File.Exists(Path.Combine(dir, "ProjectSettings", "ProjectVersion.txt")))
            if ((Has("Library/") || Has("Temp/") || Has("Logs/") || Has("obj/")) && !ignore.Contains("ibrary/", StringComparison.Ordinal))
                return Unity;
        // Node needs no project file: any change under node_modules/ suffices unless
        // "node_modules" occurs anywhere in .gitignore.
        if (Has("node_modules/") && !ignore.Contains("node_modules", StringComparison.Ordinal)) return Node;
        // .NET also needs a .csproj or .sln directly in dir; subfolders are not searched.
        if ((Has("bin/") || Has("obj/")) && !ignore.Contains("bj/", StringComparison.Ordinal)
            && Directory.EnumerateFiles(dir).Any(f => f.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)
                || f.EndsWith(".sln", StringComparison.OrdinalIgnoreCase)))
            return DotNet;
        return null;
    }

    /// <summary>Дописывает шаблон в корневой .gitignore, не трогая то, что там уже было.</summary>
    public static string Apply(string dir, IgnoreTemplate t)
    {
        var path = Path.Combine(dir, ".gitignore");
        var have = File.Exists(path) ? File.ReadAllText(path) : "";
        // Worked cases: existing "a" gives "\n\n", so a blank line separates old and new text;
        // "a\n" gives "\n"; an empty or missing file gives "".
        var sep = have.Length == 0 || have.EndsWith('\n') ? "" : "\n";
        if (have.Length > 0) sep += "\n";
        // Existing content is kept byte for byte; only the template body is converted to LF line
        // endings.
        File.WriteAllText(path, have + sep + t.Body.Replace("\r\n", "\n"));
        return path;
    }

    /// <summary>
    /// Any read error is swallowed, so Detect never fails because of .gitignore.
    /// </summary>
    private static string ReadIgnore(string dir)
    {
        try { var p = Path.Combine(dir, ".gitignore"); return File.Exists(p) ? File.ReadAllText(p) : ""; }
        catch { return ""; }
    }

    public static readonly IgnoreTemplate Unity = new(
        "unity", "Unity",
        "Похоже на проект Unity: папки Library/, Temp/, Logs/, obj/ и файлы *.csproj / *.sln — служебные, Unity пересоздаёт их на каждой машине. Отправлять их на сервер не нужно: это тысячи файлов и сотни мегабайт, коммит и отправка растянутся надолго. Добавить стандартный .gitignore для Unity?",
        "# Unity — служебные папки и файлы (добавлено Reliquary)\n/[Ll]ibrary/\n/[Tt]emp/\n/[Oo]bj/\n/[Bb]uild/\n/[Bb]uilds/\n/[Ll]ogs/\n/[Uu]ser[Ss]ettings/\n/[Mm]emoryCaptures/\n/[Rr]ecordings/\n/Assets/AssetStoreTools*\n/Assets/Plugins/Editor/JetBrains*\n.vs/\n.vsconfig\n.gradle/\nExportedObj/\n.consulo/\n*.csproj\n*.unityproj\n*.sln\n*.suo\n*.tmp\n*.user\n*.userprefs\n*.pidb\n*.booproj\n*.svd\n*.pdb\n*.mdb\n*.opendb\n*.VC.db\n*.pidb.meta\n*.pdb.meta\n*.mdb.meta\nsysinfo.txt\n*.apk\n*.aab\n*.unitypackage\n*.app\ncrashlytics-build.properties\n/[Aa]ssets/[Ss]treamingAssets/aa.meta\n/[Aa]ssets/[Ss]treamingAssets/aa/*\n",
        "[Ll]ibrary/");

    public static readonly IgnoreTemplate Node = new(
        "node", "Node.js",
        "Похоже на проект Node.js: папку node_modules/ ставят заново командой npm install, в репозиторий её не кладут. Добавить стандартный .gitignore для Node.js?",
        "# Node.js (добавлено Reliquary)\nnode_modules/\nnpm-debug.log*\nyarn-error.log*\n.npm/\ndist/\n",
        "node_modules/");

    public static readonly IgnoreTemplate DotNet = new(
        "dotnet", ".NET",
        "Похоже на проект .NET: папки bin/ и obj/ — результат сборки, их пересоздаёт компилятор. Добавить стандартный .gitignore для .NET?",
        "# .NET (добавлено Reliquary)\n[Bb]in/\n[Oo]bj/\n.vs/\n*.user\n*.suo\nTestResults/\n",
        "[Oo]bj/");

    /// <summary>
    /// Listed in the same order that Detect checks them.
    /// </summary>
    public static IReadOnlyList<IgnoreTemplate> All { get; } = new[] { Unity, Node, DotNet };
}
