/*
 * Builds the plain-text diagnostic report. It starts with a header about the active profile and,
 * when a run context is given, the paths, flags, IPs and upload info recorded in it. A numbered
 * section follows for each test, then the overall recommendations, then the log file and the
 * server-diagnostics JSON from the context's folder. Large files are shortened: the log above 200
 * KB keeps only its last 400 lines, and the JSON above 1 MB keeps its first 64 K characters, with
 * a note pointing to the full file. Every file is opened with ReadWrite sharing, so it can be read
 * while a writer still holds it.
 */
using System.Text;
using TalleTia.Core.Enums;
using TalleTia.Core.Models;

namespace TalleTia.App.ViewModels.Diagnostics;

internal static class DiagnosticsReportBuilder
{
    /// <summary>
    /// A log of 204,800 bytes or less goes in whole. Anything larger goes in as a tail only.
    /// </summary>
    private const long MaxInlineLogBytes = 200L * 1024;
    private const long MaxInlineServerDiagnosticsBytes = 1024L * 1024;
    /// <summary>
    /// Counted in characters, not bytes. 65,536 characters are shown as "64" KB by dividing by
    /// 1024.
    /// </summary>
    private const int ServerDiagnosticsPreviewChars = 64 * 1024;
    private const int TailLineCount = 400;

    public static string Build(
        VpnConfig? activeConfig,
        string? selectedProfileName,
        DiagnosticTestStatus overallVerdict,
        string verdictText,
        IReadOnlyList<DiagnosticTestItem> tests,
        IReadOnlyList<string> recommendations,
        DiagnosticRunContext? context)
    {
        var sb = new StringBuilder();
        sb.AppendLine("AlvaVik VPN - отчёт диагностики");
        sb.AppendLine($"Сформирован: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        // With no active config, the protocol falls back to Auto. The name falls back to the
        // selected profile name and then to a dash.
        sb.AppendLine($"Протокол: {activeConfig?.Protocol ?? VpnProtocol.Auto}");
        sb.AppendLine($"Профиль: {activeConfig?.Name ?? selectedProfileName ?? "—"}");
        sb.AppendLine($"Эндпоинт: {activeConfig?.Endpoint ?? "—"}");
        sb.AppendLine($"Общий вердикт: {overallVerdict} ({verdictText})");
        if (context is not null)
        {
            sb.AppendLine($"Папка диагностики: {context.DirectoryPath}");
            sb.AppendLine($"Лог VPN: {context.TrustTunnelLogPath}");
            sb.AppendLine($"VPN на старте: {context.InitialVpnStatus}");
            sb.AppendLine($"Пробное подключение запускалось диагностикой: {FormatBool(context.ConnectionAttemptedByDiagnostics)}");
            sb.AppendLine($"Использована уже активная сессия: {FormatBool(context.UsedExistingConnection)}");
            sb.AppendLine($"Внешний IP без VPN: {context.DirectPublicIp ?? "—"}");
            sb.AppendLine($"Внешний IP через VPN: {context.TunnelPublicIp ?? "—"}");
            sb.AppendLine($"API серверной диагностики: {context.ServerDiagnosticsApiUrl ?? "—"}");
            sb.AppendLine($"Серверная диагностика: {context.ServerDiagnosticsPath}");
            sb.AppendLine($"Серверный отчёт получен: {FormatDateTime(context.ServerDiagnosticsCollectedAt)}");
            sb.AppendLine($"ID отчёта в Core: {context.UploadedReportId?.ToString() ?? "—"}");
            sb.AppendLine($"Отчёт сохранён в Core: {FormatDateTime(context.UploadedReportAt)}");
        }
        sb.AppendLine(new string('=', 60));

        // Tests are numbered from 1. Raw output is split on '\n' and each line loses a trailing
        // '\r', so both LF and CRLF output end up as five-space-indented lines.
        for (int i = 0; i < tests.Count; i++)
        {
            var t = tests[i];
            sb.AppendLine();
            sb.AppendLine($"{i + 1}. {t.Name}");
            sb.AppendLine($"   Описание: {t.Description}");
            sb.AppendLine($"   Статус:   {t.Status}");
            // Whole milliseconds, for example 1.5 s prints as 1500.
            if (t.Duration is { } duration)
                sb.AppendLine($"   Время:    {duration.TotalMilliseconds:F0} мс");
            if (!string.IsNullOrWhiteSpace(t.RawOutput))
            {
                sb.AppendLine("   Вывод:");
                foreach (var line in t.RawOutput.Split('\n'))
                    sb.AppendLine("     " + line.TrimEnd('\r'));
            }
            if (!string.IsNullOrWhiteSpace(t.Recommendation))
                sb.AppendLine($"   Рекомендация: {t.Recommendation}");
        }

        // The whole section is left out when the list is empty.
        if (recommendations.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine(new string('=', 60));
            sb.AppendLine("Рекомендации:");
            foreach (var r in recommendations)
                sb.AppendLine("  - " + r);
        }

        AppendTrustTunnelLog(sb, context);
        AppendServerDiagnostics(sb, context);
        return sb.ToString();
    }

    private static void AppendTrustTunnelLog(StringBuilder sb, DiagnosticRunContext? context)
    {
        if (context is null || !File.Exists(context.TrustTunnelLogPath))
            return;

        sb.AppendLine();
        sb.AppendLine(new string('=', 60));
        sb.AppendLine("Лог VPN:");

        var info = new FileInfo(context.TrustTunnelLogPath);
        // Compares the file size in bytes, not in characters.
        if (info.Length <= MaxInlineLogBytes)
        {
            sb.AppendLine(ReadAllTextWithShare(context.TrustTunnelLogPath).TrimEnd());
            return;
        }

        sb.AppendLine($"Файл больше {MaxInlineLogBytes / 1024} КБ, в отчёт включён хвост {TailLineCount} строк.");
        // The whole file is still read line by line. TakeLast keeps only the final 400 lines, and
        // the file closes when enumeration ends.
        var tailLines = ReadLinesWithShare(context.TrustTunnelLogPath).TakeLast(TailLineCount);
        foreach (var line in tailLines)
            sb.AppendLine(line);
    }

    private static void AppendServerDiagnostics(StringBuilder sb, DiagnosticRunContext? context)
    {
        if (context is null || !File.Exists(context.ServerDiagnosticsPath))
            return;

        sb.AppendLine();
        sb.AppendLine(new string('=', 60));
        sb.AppendLine("Серверная диагностика:");

        var info = new FileInfo(context.ServerDiagnosticsPath);
        if (info.Length <= MaxInlineServerDiagnosticsBytes)
        {
            sb.AppendLine(ReadAllTextWithShare(context.ServerDiagnosticsPath).TrimEnd());
            return;
        }

        // FormatBytes of 1,048,576 gives 1.0 MB. The decimal separator follows the current
        // culture.
        sb.AppendLine($"Файл больше {FormatBytes(MaxInlineServerDiagnosticsBytes)}, полный JSON сохранён отдельно: {context.ServerDiagnosticsPath}");
        sb.AppendLine($"Размер файла: {FormatBytes(info.Length)}. В TXT включено начало {ServerDiagnosticsPreviewChars / 1024} КБ.");
        sb.AppendLine(ReadFilePrefix(context.ServerDiagnosticsPath, ServerDiagnosticsPreviewChars).TrimEnd());
        sb.AppendLine();
        // Closing marker, so a reader of the TXT knows the JSON above is incomplete.
        sb.AppendLine("... server-diagnostics.json обрезан в TXT-отчёте ...");
    }

    private static string FormatBool(bool value) => value ? "да" : "нет";

    private static string FormatDateTime(DateTime? value) =>
        value is { } dt ? dt.ToString("yyyy-MM-dd HH:mm:ss") : "—";

    /// <summary>
    /// ReadBlock keeps reading until maxChars characters are filled or the file ends. The result
    /// therefore holds at most maxChars characters, with any leading byte-order mark skipped.
    /// </summary>
    private static string ReadFilePrefix(string path, int maxChars)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var buffer = new char[maxChars];
        var read = reader.ReadBlock(buffer, 0, buffer.Length);
        return new string(buffer, 0, read);
    }

    private static string ReadAllTextWithShare(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// An iterator: the file opens on the first MoveNext and closes when enumeration finishes or
    /// the enumerator is disposed.
    /// </summary>
    private static IEnumerable<string> ReadLinesWithShare(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        while (reader.ReadLine() is { } line)
            yield return line;
    }

    /// <summary>
    /// The switch point is 1,048,576 bytes. For example, 3,145,728 formats as 3.0 MB and 512,000 as
    /// 500.0 KB.
    /// </summary>
    private static string FormatBytes(long bytes) =>
        bytes >= 1024 * 1024
            ? $"{bytes / 1024d / 1024d:F1} МБ"
            : $"{bytes / 1024d:F1} КБ";
}
