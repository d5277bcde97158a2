/*
 * Runs the server-side step of a diagnostics run: it downloads a JSON report from the Core API
 * with a bearer token, saves it to the path held by the shared diagnostic context, and turns a
 * summary of it into a readable report plus recommendations. It reads the context's earlier
 * API-validation flags, so it depends on that check having run first in the same run, and it
 * records the API URL and collection time back into the context only after the report file is
 * saved. The result is Warning when anything actionable was found, and Success otherwise.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleTia.App.Services;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using Serilog;

namespace TalleTia.App.ViewModels.Diagnostics;

public sealed partial class DiagnosticsViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Returns a TestOutcome for every failure case it handles and never throws, except when the
    /// run's own token is cancelled.
    /// </summary>
    private async Task<TestOutcome> TestServerDiagnosticsAsync(CancellationToken ct)
    {
        // The field is read once, so every later step works on this same context object.
        var diagnosticContext = _diagnosticContext;
        if (diagnosticContext is null)
            return new TestOutcome(DiagnosticTestStatus.Warning, "Контекст диагностики не создан.", null);

        // The test is skipped only if validation ran and failed. If validation never ran, the
        // request is still attempted.
        if (diagnosticContext.ServerApiValidated && !diagnosticContext.ServerApiValidationSucceeded)
        {
            return new TestOutcome(
                DiagnosticTestStatus.Warning,
                "Сбор серверного отчёта пропущен: проверка API/токена не прошла.",
                "Исправьте API URL или токен и запустите диагностику повторно.");
        }

        // The token is trimmed, so a value made only of spaces counts as missing.
        var token = ServerDiagnosticsToken.Trim();
        if (string.IsNullOrWhiteSpace(token))
        {
            return new TestOutcome(
                DiagnosticTestStatus.Warning,
                "Токен серверной диагностики не указан.",
                "Создайте токен в панели управления Core и вставьте его перед запуском серверной диагностики.");
        }

        // The log window start comes from the context and is sent as part of the request URI.
        var windowFromUtc = GetServerDiagnosticsWindowFromUtc(diagnosticContext);
        if (!TryBuildServerDiagnosticsUri(ServerDiagnosticsApiUrl, windowFromUtc, out var uri, out var uriError))
        {
            return new TestOutcome(
                DiagnosticTestStatus.Warning,
                uriError ?? "API URL серверной диагностики некорректен.",
                "Укажите адрес API, например http://vpn-core.example:8080.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // TryAddWithoutValidation keeps a token with unusual characters from throwing while the
        // header is added.
        request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");

        try
        {
            using var response = await ServerDiagnosticsHttpClient.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read before the status check, so a server error message can be shown in
            // the output.
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // A 401 or 403 response gives Failure because the token was rejected. Any other
            // non-success code, such as 500, gives Warning.
            if (!response.IsSuccessStatusCode)
            {
                return new TestOutcome(
                    response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                        ? DiagnosticTestStatus.Failure
                        : DiagnosticTestStatus.Warning,
                    $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}\n{json}",
                    "Проверьте API URL, срок действия токена и доступность Core backend.");
            }

            // The file is written only for a successful response. If the write throws, the catch
            // below returns a Warning and the context fields are left unchanged.
            await File.WriteAllTextAsync(diagnosticContext.ServerDiagnosticsPath, json, ct).ConfigureAwait(false);
            diagnosticContext.ServerDiagnosticsApiUrl = ServerDiagnosticsApiUrl.Trim();
            diagnosticContext.ServerDiagnosticsCollectedAt = DateTime.Now;

            var summary = SummarizeServerDiagnostics(json);
            var clientTrustTunnelHandshake = SummarizeClientTrustTunnelHandshake(diagnosticContext);
            // When the container signals already show the TrustTunnel server path, the
            // gateway-prelude advice is left out.
            var gatewayPreludeRecommendation = summary.ContainerSignals.HasTrustTunnelServerPath
                ? null
                : BuildGatewayPreludeRecommendation(summary.GatewayPrelude, clientTrustTunnelHandshake);
            var runtimeSignalRecommendation = BuildServerRuntimeSignalsRecommendation(summary.ContainerSignals);
            var diagnosticErrorRecommendation = BuildServerDiagnosticErrorsRecommendation(summary);
            // The status below depends on this combined text being blank when no source has
            // advice.
            var actionableRecommendation = JoinRecommendations(
                runtimeSignalRecommendation,
                gatewayPreludeRecommendation,
                diagnosticErrorRecommendation);

            var sb = new StringBuilder();
            sb.AppendLine($"API: {uri}");
            sb.AppendLine($"Файл: {diagnosticContext.ServerDiagnosticsPath}");
            sb.AppendLine($"Сформирован сервером: {summary.GeneratedAt}");
            sb.AppendLine($"Окно логов UTC: {summary.WindowFromUtc} -> {summary.WindowToUtc}");
            sb.AppendLine($"Audit logs: {summary.AuditLogCount}");
            sb.AppendLine($"Request logs: {summary.RequestLogCount}");
            sb.AppendLine($"Connection logs: {summary.ConnectionLogCount}");
            sb.AppendLine($"Gateway prelude: zero={summary.GatewayPrelude.ZeroPreludeCount}, partialBeforeRandom={summary.GatewayPrelude.PartialPreludeCount}, randomSeen={summary.GatewayPrelude.RandomSeenCount}, readTimeout={summary.GatewayPrelude.ReadTimeoutCount}");
            sb.AppendLine($"Client TT hints: tlsStart={clientTrustTunnelHandshake.TlsHandshakeCount}, pingTimeout={clientTrustTunnelHandshake.PingTimeoutCount}, unexpectedProtocol={clientTrustTunnelHandshake.UnexpectedProtocolCount}");
            sb.AppendLine($"Server metrics: {summary.ServerMetricCount}");
            sb.AppendLine($"Diagnostic errors: {summary.DiagnosticErrorCount}");
            sb.AppendLine($"Container logs: {summary.SuccessfulContainerLogCount}/{summary.ContainerLogCount}");
            sb.AppendLine($"Gateway runtime: ttUpstreamConnected={summary.ContainerSignals.GatewayUpstreamConnectedCount}, ttSpliceFinished={summary.ContainerSignals.GatewaySpliceFinishedCount}");
            sb.AppendLine($"Egress auth failures: {summary.ContainerSignals.EgressAuthFailureCount}");
            // Append is used instead of AppendLine, so each optional line that follows starts with
            // its own line break and no trailing newline is added.
            sb.Append($"Egress IPv6 unreachable: {summary.ContainerSignals.EgressIpv6NetworkUnreachableCount}");
            if (!string.IsNullOrWhiteSpace(summary.GatewayPrelude.LastConnectionLine))
                sb.AppendLine().Append("Last Gateway connection: ").Append(summary.GatewayPrelude.LastConnectionLine);
            if (!string.IsNullOrWhiteSpace(summary.ContainerSignals.LastEgressAuthFailureLine))
                sb.AppendLine().Append("Last Egress auth failure: ").Append(summary.ContainerSignals.LastEgressAuthFailureLine);
            if (!string.IsNullOrWhiteSpace(summary.ContainerSignals.LastEgressIpv6NetworkUnreachableLine))
                sb.AppendLine().Append("Last Egress IPv6 unreachable: ").Append(summary.ContainerSignals.LastEgressIpv6NetworkUnreachableLine);
            // Each section error goes on its own line after a header.
            if (summary.DiagnosticErrorLines.Length > 0)
            {
                sb.AppendLine().AppendLine("Diagnostic section errors:");
                foreach (var error in summary.DiagnosticErrorLines)
                    sb.AppendLine(error);
            }

            // For example, if all three recommendation sources give nothing, the status is
            // Success. Any single recommendation turns it into Warning.
            var status = string.IsNullOrWhiteSpace(actionableRecommendation)
                ? DiagnosticTestStatus.Success
                : DiagnosticTestStatus.Warning;

            return new TestOutcome(status, sb.ToString(), actionableRecommendation);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The run's own cancellation is rethrown so the caller can stop the run; the HTTP
            // client's timeout falls through to the warning below.
            throw;
        }
        catch (Exception ex)
        {
            // Network errors and the HTTP client's own timeout both end up here as a Warning and
            // do not stop the run.
            return new TestOutcome(
                DiagnosticTestStatus.Warning,
                $"Не удалось получить серверную диагностику: {ex.Message}",
                "Проверьте сетевой доступ к Core API и корректность токена.");
        }
    }
}
