/*
 * Holds the display state of one transfer (label, detail text, percent, indeterminate flag) as
 * observable properties, along with a cancellation source whose token is handed to the work.
 * Report takes byte-level TransferProgress and derives speed and ETA from a five-second window of
 * byte samples. ReportStage takes named stages with an integer percent and derives ETA from a
 * ten-second window of percent samples. Both paths share one 100 ms UI throttle timestamp. Tick
 * redraws only indeterminate stages so their elapsed timer keeps moving, and Summary is
 * re-announced after each redraw.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;

namespace Reliquary.Shared.Services;

/// <summary>Одна активная передача в баре (закачка, выгрузка, клонирование).</summary>
public sealed partial class TransferItem : ObservableObject
{
    private readonly CancellationTokenSource _cts = new();
    public string Kind { get; }       // "upload" | "download" | "git"
    public string Name { get; }

    /// <summary>Токен отмены передачи.</summary>
    public CancellationToken Token => _cts.Token;

    /// <summary>Был ли запрошен отказ.</summary>
    public bool IsCancelled => _cts.IsCancellationRequested;

    /// <summary>
    /// Generates CancelCommand; a repeated call returns early, and CanCancel goes false so a bound
    /// button can disable itself.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        CanCancel = false;
        Detail = "прерывание…";
    }

    public TransferItem(string kind, string name)
    {
        Kind = kind;
        Name = name;
        // Any kind other than download or git, including an unknown value, gets the upload label.
        Label = kind switch
        {
            "download" => "Скачивание «" + name + "»",
            "git" => "Репозиторий «" + name + "»",
            _ => "Загрузка «" + name + "»"
        };
        Detail = "подготовка…";
    }

    [ObservableProperty] private string _label;
    [ObservableProperty] private string _detail;
    [ObservableProperty] private double _percent;    // 0..100
    [ObservableProperty] private bool _indeterminate;
    [ObservableProperty] private bool _canCancel = true;

    /// <summary>Текстовая сводка для статус-строки-гармошки.</summary>
    public string Summary => Indeterminate || Percent < 0
        ? Label
        : $"{Label} — {(int)Percent} %";

    /// <summary>Скорость считается по скользящему окну последних пяти секунд —
    /// единичный всплеск канала не искажает ETA.</summary>
    public void Report(TransferProgress p)
    {
        var now = DateTime.UtcNow;
        // UI-троттлинг: смена фазы и конец файла проходят всегда.
        bool phaseChanged = _lastPhase != p.Phase;
        _lastPhase = p.Phase;
        bool forced = phaseChanged || (p.Total >= 0 && p.Done >= p.Total);
        // A report is dropped if it comes within 100 ms of the last UI update, unless the phase
        // changed or Done reached a known Total; e.g. same-phase reports at 0, 40 and 120 ms
        // render the first and third only.
        if (!forced && (now - _lastUi).TotalMilliseconds < 100) return;
        _lastUi = now;
        switch (p.Phase)
        {
            // Verifying leaves the byte samples untouched, so it shows no speed or ETA.
            case TransferPhase.Verifying:
                Indeterminate = false;
                Percent = Math.Max(0, p.Percent);
                Detail = "проверка файла: " + TransferFormat.Bytes(p.Done) + " из " + TransferFormat.Bytes(p.Total);
                break;
            case TransferPhase.ServerProcessing:
                // Файл передан; сервер проверяет и сохраняет.
                Indeterminate = true;
                Percent = 100;
                Detail = "передано целиком, сервер проверяет и сохраняет…";
                break;
            default:
                if (phaseChanged) _samples.Clear(); // старые отсечки замеряли другую фазу
                _samples.Add((now, p.Done));
                while (_samples.Count > 2 && (now - _samples[0].At).TotalSeconds > 5) _samples.RemoveAt(0);
                // At least two samples are kept even when older than five seconds. E.g. the oldest
                // sample is 1,000,000 bytes taken 4 s ago and Done is now 5,000,000, giving a rate
                // of 4,000,000 / 4 = 1,000,000 bytes per second.
                var span = (now - _samples[0].At).TotalSeconds;
                // With only one sample the span is zero, so the rate is 0 and speed and ETA are
                // left out.
                var rate = span > 0 ? (p.Done - _samples[0].Done) / span : 0;
                // A negative Total marks an unknown size: the bar goes indeterminate and only Done
                // is shown.
                Indeterminate = p.Total < 0;
                Percent = Math.Max(0, p.Percent);
                var parts = new List<string>();
                parts.Add(p.Total >= 0
                    ? TransferFormat.Bytes(p.Done) + " из " + TransferFormat.Bytes(p.Total)
                    : TransferFormat.Bytes(p.Done));
                if (rate > 0)
                {
                    parts.Add(TransferFormat.Rate(rate));
                    // ETA is remaining bytes over rate; e.g. 6,000,000 bytes left at 1,000,000
                    // bytes per second gives 6 seconds.
                    if (p.Total >= 0 && p.Done < p.Total)
                        parts.Add(TransferFormat.Eta((p.Total - p.Done) / rate));
                }
                // Байты переданы целиком, а подтверждение ещё идёт —
                // без этой пометки ячейка выглядит зависшей.
                if (p.Total >= 0 && p.Done >= p.Total)
                    parts.Add(p.Phase == TransferPhase.CloudUploading
                        ? "передано, ждём ответ сервера…" : "получено, проверка…");
                Detail = string.Join(" · ", parts);
                break;
        }
        // Summary is computed, so changes to Label, Percent or Indeterminate do not announce it by
        // themselves.
        OnPropertyChanged(nameof(Summary));
    }

    private readonly List<(DateTime At, long Done)> _samples = new();
    /// <summary>
    /// Percent samples for ReportStage, kept apart from the byte samples used by Report.
    /// </summary>
    private readonly List<(DateTime At, int Percent)> _pctSamples = new();
    private TransferPhase? _lastPhase;
    /// <summary>
    /// Shared by the throttles in Report and ReportStage; MinValue lets the first report through.
    /// </summary>
    private DateTime _lastUi = DateTime.MinValue;
    private string _stage;
    private DateTime _stageStarted = DateTime.UtcNow;
    private string _stageDetail = "";
    /// <summary>
    /// -1 marks an indeterminate stage with no percent.
    /// </summary>
    private int _stagePercent = -1;
    private string _stageEta = "";

    public void ReportStage(string stage, int percent, string detail = "")
    {
        var now = DateTime.UtcNow;
        // A new stage name restarts the elapsed timer and drops percent samples from the previous
        // stage.
        if (stage != _stage) { _stage = stage; _stageStarted = now; _pctSamples.Clear(); }
        _stagePercent = percent;
        _stageDetail = detail;
        // ETA is cleared on each call, so it shows only when this sample allows one to be
        // computed.
        _stageEta = "";

        if (percent >= 0)
        {
            _pctSamples.Add((now, percent));
            while (_pctSamples.Count > 2 && (now - _pctSamples[0].At).TotalSeconds > 10)
                _pctSamples.RemoveAt(0);
            var span = (now - _pctSamples[0].At).TotalSeconds;
            var gained = percent - _pctSamples[0].Percent;
            // Needs over half a second of history and forward progress; e.g. 20 % to 50 % over 6 s
            // is 5 % per second, so the remaining 50 % gives 10 seconds.
            if (span > 0.5 && gained > 0 && percent < 100)
                _stageEta = TransferFormat.Eta((100 - percent) / (gained / span));
        }
        // Renders always when fewer than two percent samples are held or percent reaches 100.
        // Otherwise calls within 100 ms are dropped, but the stored stage values are already
        // updated for the next render.
        if (_pctSamples.Count > 1 && percent < 100 && (now - _lastUi).TotalMilliseconds < 100) return; // троттлинг болтологов
        _lastUi = now;
        RenderStage(now);
    }

    private void RenderStage(DateTime now)
    {
        // Nothing is drawn until ReportStage has set a stage.
        if (_stage is null) return;
        Indeterminate = _stagePercent < 0;
        Percent = Math.Max(0, _stagePercent);
        var parts = new List<string> { _stage };
        if (_stagePercent >= 0) parts[0] = $"{_stage}: {_stagePercent} %";
        if (_stageDetail.Length > 0) parts.Add(_stageDetail);
        // A known ETA wins; otherwise an indeterminate stage shows the time elapsed since it
        // began.
        if (_stageEta.Length > 0) parts.Add(_stageEta);
        else if (_stagePercent < 0) parts.Add(TransferFormat.Elapsed((now - _stageStarted).TotalSeconds));
        Detail = string.Join(" · ", parts);
        OnPropertyChanged(nameof(Summary));
    }

    /// <summary>Подпись стадии с сиюминутным секундомером — вызывается раз в секунду,
    /// чтобы счётчик времени не замирал между событиями.</summary>
    public void Tick()
    {
        if (_stage is null || _stagePercent >= 0) return;   // детерминированные стадии Tick не беспокоит
        RenderStage(DateTime.UtcNow);
    }
}
