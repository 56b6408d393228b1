/*
 * Holds progress data for transfers and the Russian-language labels shown for them.
 * TransferProgress carries the phase and byte counts, and TransferFormat turns bytes, rates and
 * durations into short strings.
 */
using System.Globalization;

namespace Reliquary.Core;

/// Прогресс передачи: фаза и байты; Total &lt; 0 — размер неизвестен.
public readonly record struct TransferProgress(TransferPhase Phase, long Done, long Total)
{
    /// 0..100, или -1 при неизвестном размере.
    public double Percent => Total > 0 ? Math.Min(100.0, Done * 100.0 / Total) : Total == 0 ? 100 : -1;
}

/// Подписи для строки передач: байты, скорость, остаток и прошедшее время.
public static class TransferFormat
{
    static readonly string[] Units = ["Б", "КБ", "МБ", "ГБ", "ТБ"];

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the last unit is reached. 1536 gives 1.5
    /// with the second unit; 500 stays in whole bytes with no decimal. Negative input counts as 0.
    /// </summary>
    public static string Bytes(long n)
    {
        double v = Math.Max(0, n);
        var i = 0;
        while (v >= 1024 && i < Units.Length - 1) { v /= 1024; i++; }
        return (i == 0 ? v.ToString("0", CultureInfo.InvariantCulture) : v.ToString("0.#", CultureInfo.InvariantCulture)) + " " + Units[i];
    }

    public static string Rate(double bytesPerSecond) => Bytes((long)bytesPerSecond) + "/с";

    public static string Eta(double seconds) => "осталось " + Span(seconds);

    public static string Elapsed(double seconds) => "прошло " + Span(seconds);

    static string Span(double seconds)
    {
        // Seconds are rounded and clamped at 0. 3725 gives 1 hour 2 minutes; 90 gives 1 minute 30
        // seconds.
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} ч {t.Minutes} мин";
        if (t.TotalMinutes >= 1) return $"{t.Minutes} мин {t.Seconds} с";
        return $"{t.Seconds} с";
    }
}
