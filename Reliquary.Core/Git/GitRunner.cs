using System.Diagnostics;
using System.Text;

namespace Reliquary.Core.Git;

/// <summary>
/// Запускает git. Всегда через ArgumentList (никакого склеивания строки через пробелы),
/// всегда с UTF-8 и полной локалью, без интерактивных приглашений, с таймаутом и отменой.
/// </summary>
public sealed class GitRunner
{
    public string GitPath { get; }
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(30);

    public GitRunner(string gitPath) => GitPath = gitPath;

    /// <summary>Общие переменные окружения для любого запуска git.</summary>
    private static void ApplyEnv(ProcessStartInfo psi)
    {
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";        // никаких "Username:" — зависли, и баста
        // GIT_CONFIG_COUNT must equal the number of GIT_CONFIG_KEY_n/VALUE_n pairs below. Adding a
        // third setting means raising it to 3, or git ignores the extra pair.
        psi.Environment["GIT_CONFIG_COUNT"] = "2";
        psi.Environment["GIT_CONFIG_KEY_0"] = "core.quotePath";
        psi.Environment["GIT_CONFIG_VALUE_0"] = "false";     // кириллица в именах файлов — как есть
        psi.Environment["GIT_CONFIG_KEY_1"] = "core.longpaths";
        psi.Environment["GIT_CONFIG_VALUE_1"] = "true";
        // Stderr text is matched by callers, so git's messages stay untranslated whatever the
        // user's locale is.
        psi.Environment["LC_ALL"] = "C";                     // сообщения об ошибках на английском, парсятся стабильно
        psi.Environment["LANGUAGE"] = "C";
    }

    public static GitRunner Locate(string? appDir = null)
    {
        var (exe, err) = GitLocator.Find(appDir);
        if (exe is null) throw new InvalidOperationException(err);
        return new GitRunner(exe);
    }

    // ---------- основа: один прогон целиком ----------

    public async Task<GitResult> RunAsync(string? workDir,
        IEnumerable<string> args, CancellationToken ct = default, string? stdin = null)
    {
        var psi = new ProcessStartInfo(GitPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            StandardInputEncoding = new UTF8Encoding(false),
        };
        if (workDir is not null) psi.WorkingDirectory = workDir;
        foreach (var a in args) psi.ArgumentList.Add(a);
        ApplyEnv(psi);
        // Only RunAsync sets this and strips the variables below. RunRawAsync and StreamAsync keep
        // whatever the parent process inherited.
        psi.Environment["GIT_CONFIG_NOSYSTEM"] = "1";        // системный gitconfig не читаем
        foreach (var v in new[] { "GIT_DIR", "GIT_WORK_TREE", "GIT_INDEX_FILE", "GIT_TRACE", "GIT_TRACE_PACKET" })
            psi.Environment.Remove(v);                       // унаследованные переменные увели бы git в чужой репозиторий

        using var p = new Process { StartInfo = psi };
        var so = new StringBuilder();
        var se = new StringBuilder();
        // Each line is stored without a trailing '\r' and always ends with '\n'. So non-empty
        // output always ends in '\n', and CRLF and LF output look the same.
        p.OutputDataReceived += (_, e) => { if (e.Data is not null) so.Append(e.Data.TrimEnd('\r')).Append('\n'); };
        p.ErrorDataReceived += (_, e) => { if (e.Data is not null) se.Append(e.Data.TrimEnd('\r')).Append('\n'); };

        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();

        if (stdin is not null) await p.StandardInput.WriteAsync(stdin);
        // Stdin is always closed, even when none is given, so a git command that reads stdin sees
        // EOF instead of waiting forever.
        p.StandardInput.Close();

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout starts only after stdin is written. A slow write is not counted toward it.
        cts.CancelAfter(Timeout);
        try
        {
            await p.WaitForExitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Kill(true) ends the whole process tree. Errors are swallowed because the process may
            // already have exited between the cancel and the kill.
            try { p.Kill(true); } catch { }                  // вместе с дочерними git-процессами
            throw;
        }

        return new GitResult(p.ExitCode, so.ToString(), se.ToString());
    }

    public async Task<GitResult> RunRawAsync(string? workDir,
        IEnumerable<string> args, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(GitPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,          // содержимое файлов — UTF-8 без BOM
            StandardErrorEncoding = Encoding.UTF8,
        };
        if (workDir is not null) psi.WorkingDirectory = workDir;
        foreach (var a in args) psi.ArgumentList.Add(a);
        ApplyEnv(psi);

        using var p = new Process { StartInfo = psi };
        p.Start();
        // Потоки читаем ДО ожидания выхода, иначе при большом выводе процесс встанет.
        var so = p.StandardOutput.ReadToEndAsync(ct);
        var se = p.StandardError.ReadToEndAsync(ct);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);
        try
        {
            await p.WaitForExitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // As in RunAsync, the whole tree is killed; that also closes the pipes the readers
            // wait on.
            try { p.Kill(true); } catch { }
            throw;
        }
        return new GitResult(p.ExitCode, await so, await se);
    }

    public async Task<string> OutAsync(string? workDir, CancellationToken ct, params string[] args)
    {
        var r = await RunAsync(workDir, args, ct);
        // The joined args only label the exception. They are never run as a command line.
        if (!r.Ok) throw new GitException(string.Join(' ', args), r);
        return r.Stdout;
    }

    /// <summary>Потоковый прогон: строки прогресса отдаются через onLine, остальное — в итоговый результат.</summary>
    /// <remarks>
    /// Credential Manager не показывает окно входа, а сразу отказывает:
    /// иначе push/pull/fetch в скрытом процессе ждали бы ввода логина вечно.
    /// </remarks>
    public async Task<GitResult> StreamAsync(string? workDir, IEnumerable<string> args,
        Action<string> onLine, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(GitPath)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            UseShellExecute = false, CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        if (workDir is not null) psi.WorkingDirectory = workDir;
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        ApplyEnv(psi);
        psi.Environment["GCM_INTERACTIVE"] = "Never";      // Credential Manager: вместо окна логина — чистый отказ
        psi.Environment["GCM_PROVIDER"] = "generic";

        using var p = new Process { StartInfo = psi };
        p.Start();
        // Stdin is closed at once, so any prompt git might still raise reads EOF and fails instead
        // of hanging.
        p.StandardInput.Close();

        var capture = new StringBuilder();
        // Stdout lines only go to onLine. The returned Stdout is always empty.
        var stdoutPump = PumpAsync(p.StandardOutput, onLine, null);
        var stderrPump = PumpAsync(p.StandardError, onLine, capture);
        // Killing the tree closes both pipes, which ends both pumps, so the WhenAll below can
        // finish after a cancel.
        using var killOnCancel = ct.Register(() => { try { p.Kill(true); } catch { } });
        await Task.WhenAll(stdoutPump, stderrPump);
        // An uncancellable wait lets the process be reaped after a kill. The cancel is then
        // reported on the next line rather than as an exit code.
        await p.WaitForExitAsync(CancellationToken.None);
        ct.ThrowIfCancellationRequested();
        return new GitResult(p.ExitCode, "", capture.ToString());
    }

    /// <summary>Чтение потока МЕЛКИМИ кусками.</summary>
    /// <remarks>
    /// Прогресс git заканчивает строку символом «возврат каретки» без «перевода строки» —
    /// чтобы затереть её следующей цифрой. Через ReadLine такая строка не приходит никогда:
    /// процент упирается в 0, пока операция не закончится, и только потом одним сообщением
    /// прилетает 100 %. Внешне это неотличимо от зависшей синхронизации.
    /// </remarks>
    private static async Task PumpAsync(StreamReader r, Action<string> onLine, StringBuilder? capture)
    {
        var buf = new char[4096];
        var line = new StringBuilder();
        void Emit()
        {
            if (line.Length == 0) return;
            var s = line.ToString();
            line.Clear();
            onLine(s);
            // Прогресс в захват не идёт: он длинный и не нужен — его уже получил onLine.
            if (capture is not null && !GitProgress.TryParse(s, out _)) capture.AppendLine(s);
        }
        int n;
        // Both '\r' and '\n' end a line. "10%\r20%\r" gives "10%" and then "20%". The empty piece
        // between '\r' and '\n' in CRLF is dropped by Emit.
        while ((n = await r.ReadAsync(buf.AsMemory())) > 0)
        {
            for (int i = 0; i < n; i++)
            {
                var ch = buf[i];
                if (ch == '\n' || ch == '\r') Emit();
                else line.Append(ch);
            }
        }
        // Flushes a last line that had no terminator at all.
        Emit();
    }
}
