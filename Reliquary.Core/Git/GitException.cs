namespace Reliquary.Core.Git;

/// <summary>
/// ошибка git-команды, завершившейся неудачей; хранит результат её запуска
/// </summary>
public sealed class GitException : Exception
{
    public GitResult Result { get; }

    /// <summary>
    /// подписывает ошибку названием команды, кодом выхода git и текстом stderr
    /// </summary>
    public GitException(string cmd, GitResult r)
        : base($"git {cmd} failed ({r.ExitCode}): {r.Stderr.Trim()}")
        => Result = r;

}
