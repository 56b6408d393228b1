namespace Reliquary.Core.Git;

/// <summary>
/// результат запуска git: код завершения плюс полный вывод обоих потоков
/// </summary>
public sealed record GitResult(int ExitCode, string Stdout, string Stderr)
{
    /// <summary>
    /// Only exit code 0 counts as success; diff --no-index returns 1 when files differ.
    /// </summary>
    public bool Ok => ExitCode == 0;

}
