/*
 * Declares private value types nested in the diagnostics view model that group counts and text
 * lines. They cover a server summary made of gateway prelude and container signal parts, a client
 * handshake tally, and request and response shapes for an API check and a report save. As readonly
 * record structs, they compare by value and cannot be changed after they are created.
 */
using System.Net.NetworkInformation;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using Avalonia;
using Avalonia.Input.Platform;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using TalleTia.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TalleTia.App.ViewModels.Diagnostics;

public sealed partial class DiagnosticsViewModel : ViewModelBase, IDisposable
{
    private readonly partial record struct ServerDiagnosticsSummary
    {
        /// <summary>
        /// Allows positional deconstruction, e.g. var (generatedAt, from, to, ...) = summary;
        /// callers must list all thirteen targets in this exact order, so reordering or adding an
        /// out parameter breaks every deconstructing caller.
        /// </summary>
        public void Deconstruct(
            out string GeneratedAt,
            out string WindowFromUtc,
            out string WindowToUtc,
            out int AuditLogCount,
            out int RequestLogCount,
            out int ConnectionLogCount,
            out int ServerMetricCount,
            out int ContainerLogCount,
            out int SuccessfulContainerLogCount,
            out int DiagnosticErrorCount,
            out string[] DiagnosticErrorLines,
            out GatewayPreludeSummary GatewayPrelude,
            out ContainerRuntimeSignalSummary ContainerSignals)
        {
            // Each out parameter is copied from the member of the same name, and this. is needed
            // because the parameters shadow those members.
            GeneratedAt = this.GeneratedAt;
            WindowFromUtc = this.WindowFromUtc;
            WindowToUtc = this.WindowToUtc;
            AuditLogCount = this.AuditLogCount;
            RequestLogCount = this.RequestLogCount;
            ConnectionLogCount = this.ConnectionLogCount;
            ServerMetricCount = this.ServerMetricCount;
            ContainerLogCount = this.ContainerLogCount;
            SuccessfulContainerLogCount = this.SuccessfulContainerLogCount;
            DiagnosticErrorCount = this.DiagnosticErrorCount;
            // Only the array reference is handed out, so a caller that changes its elements also
            // changes this summary's lines.
            DiagnosticErrorLines = this.DiagnosticErrorLines;
            GatewayPrelude = this.GatewayPrelude;
            ContainerSignals = this.ContainerSignals;
        }
    }

    private readonly record struct GatewayPreludeSummary(
        int ReadTimeoutCount,
        int ZeroPreludeCount,
        int PartialPreludeCount,
        int RandomSeenCount,
        string LastConnectionLine);

    /// <summary>
    /// Only the two egress failure kinds keep a last-seen line next to their count.
    /// </summary>
    private readonly record struct ContainerRuntimeSignalSummary(
        int GatewayUpstreamConnectedCount,
        int GatewaySpliceFinishedCount,
        int EgressAuthFailureCount,
        string LastEgressAuthFailureLine,
        int EgressIpv6NetworkUnreachableCount,
        string LastEgressIpv6NetworkUnreachableLine)
    {
        /// <summary>
        /// True when any of the four counts is positive, and the two last-line strings play no
        /// part. E.g. all counts 0 except EgressAuthFailureCount = 1 gives true, while all four at
        /// 0 gives false even if a line is filled.
        /// </summary>
        public bool HasTrustTunnelServerPath =>
            GatewayUpstreamConnectedCount > 0 ||
            GatewaySpliceFinishedCount > 0 ||
            EgressAuthFailureCount > 0 ||
            EgressIpv6NetworkUnreachableCount > 0;
    }

    private readonly record struct ClientTrustTunnelHandshakeSummary(
        int TlsHandshakeCount,
        int PingTimeoutCount,
        int UnexpectedProtocolCount);

    private readonly record struct DiagnosticApiValidationResponse(
        string Product,
        string Api,
        DateTime CheckedAt);

    /// <summary>
    /// ServerReportJson carries the server report as a plain string, not as the summary types
    /// above.
    /// </summary>
    private readonly record struct SaveDiagnosticReportRequest(
        DateTime ClientGeneratedAt,
        string ProfileName,
        string Endpoint,
        string OverallVerdict,
        string VerdictText,
        string ReportText,
        string ServerReportJson);

    private readonly partial record struct SaveDiagnosticReportResponse(
        Guid Id,
        DateTime CreatedAt);
}
