using System;
using System.Collections.Generic;

namespace Reliquary.Shared.Text;

/// <summary>Classify unified-diff lines for color.</summary>
public static class DiffLines
{
    public static IReadOnlyList<DiffLineInfo> Classify(string? diff)
    {
        if (string.IsNullOrEmpty(diff)) return Array.Empty<DiffLineInfo>();
        // Trailing newlines are dropped first so a final "\n" does not yield an empty last line;
        // interior blank lines are kept as unclassified entries.
        var lines = diff.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        var result = new List<DiffLineInfo>(lines.Length);
        // From a hunk's "@@" on, the lines are content up to the next file's "diff " line, so a
        // removed "-- x" or an added "++ x" is not taken for a header.
        var inHunk = false;
        foreach (var line in lines)
        {
            // Context lines and anything unrecognised keep the empty kind.
            var kind = "";
            inHunk = line.StartsWith("@@") || (inHunk && !line.StartsWith("diff "));
            // Header prefixes are tested before single "+" and "-", otherwise "+++" and "---" file
            // headers would count as added or removed.
            if (line.StartsWith("@@") || (!inHunk && (line.StartsWith("+++") || line.StartsWith("---")
                || line.StartsWith("diff ") || line.StartsWith("index ") || line.StartsWith("new file")
                || line.StartsWith("deleted file") || line.StartsWith("rename ") || line.StartsWith("similarity "))))
                kind = "meta";
            else if (line.StartsWith("+")) kind = "added";
            else if (line.StartsWith("-")) kind = "removed";
            result.Add(new DiffLineInfo(kind, line));
        }
        return result;
    }
}
