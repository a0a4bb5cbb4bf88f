/*
 * Defines the request and response records for the local pipe between client and service, and
 * checks requests before they are handled. Validate ties each optional request field to one
 * command. That field must be present and well-formed for its command and null for every other
 * command. Any failure throws InvalidOperationException carrying a short error code. The constants
 * fix the protocol version, pipe name, service name and message size cap.
 */
using System.Text.Json;

namespace BrireLio.Core;

public enum PipeCommandKind
{
    GetState,
    Activate,
    Connect,
    Disconnect,
    SetRouteMode,
    SetKillSwitch,
    SetAutoStart,
    GetDiagnostics,
    SubmitDiagnosticReport,
    RedeemPromo,
    Pair,
    Refresh,
    PollPairing,
    AllowDirect
}

public sealed record PipeRequest(
    int Version,
    PipeCommandKind Command,
    string? ActivationToken = null,
    string? RouteKey = null,
    bool? KillSwitchEnabled = null,
    bool? AutoStartEnabled = null,
    string? PromoCode = null);

public sealed record PipeResponse(
    int Version,
    bool Success,
    ClientSnapshot Snapshot,
    string? ErrorCode = null,
    string? DiagnosticCode = null,
    DiagnosticStatus? Diagnostics = null,
    JsonElement? DiagnosticReport = null,
    PairingView? Pairing = null);

public sealed record PairingView(
    string Status,
    string DisplayCode,
    string VisualFingerprint,
    DateTimeOffset ExpiresAt,
    string TelegramStartParameter,
    string PreparationStage = "configuring",
    string? AccessStatus = null,
    DateTimeOffset? ConfirmationExpiresAt = null);

public static class PipeProtocol
{
    public const int Version = 1;
    public const string Name = "BRIRELIO.Client.Service.v1";
    public const string ServiceName = "BrireLioService";
    /// <summary>
    /// 64 KiB, which is 65536 bytes.
    /// </summary>
    public const int MaximumMessageBytes = 64 * 1024;

    /// <summary>
    /// Checks run in a fixed order, so a request with several problems reports only the first one.
    /// For example, a wrong Version is reported before a bad token.
    /// </summary>
    public static void Validate(PipeRequest request)
    {
        if (request.Version != Version)
        {
            throw new InvalidOperationException("ipc_version_unsupported");
        }
        // The token length must be 32 to 256 inclusive. A null token fails because the property
        // pattern never matches null.
        if (request.Command == PipeCommandKind.Activate
            && request.ActivationToken is not { Length: >= 32 and <= 256 })
        {
            throw new InvalidOperationException("activation_code_invalid");
        }
        if (request.Command != PipeCommandKind.Activate && request.ActivationToken != null)
        {
            throw new InvalidOperationException("activation_code_not_allowed");
        }
        // Allows 1 to 128 characters drawn from ASCII letters, digits, '-', '.' and '_'. For
        // example, "eu-west.1" passes and "a b" fails on the space. The length pattern rejects
        // null before Any runs.
        if (request.Command == PipeCommandKind.SetRouteMode
            && (request.RouteKey is not { Length: >= 1 and <= 128 }
                || request.RouteKey.Any(c => !char.IsAsciiLetterOrDigit(c)
                    && c is not '-' and not '.' and not '_')))
        {
            throw new InvalidOperationException("route_key_invalid");
        }
        if (request.Command != PipeCommandKind.SetRouteMode && request.RouteKey != null)
        {
            throw new InvalidOperationException("route_key_not_allowed");
        }
        if (request.Command == PipeCommandKind.SetKillSwitch && request.KillSwitchEnabled == null)
        {
            throw new InvalidOperationException("kill_switch_value_required");
        }
        if (request.Command != PipeCommandKind.SetKillSwitch && request.KillSwitchEnabled != null)
        {
            throw new InvalidOperationException("kill_switch_value_not_allowed");
        }
        if (request.Command == PipeCommandKind.SetAutoStart && request.AutoStartEnabled == null)
        {
            throw new InvalidOperationException("auto_start_value_required");
        }
        if (request.Command != PipeCommandKind.SetAutoStart && request.AutoStartEnabled != null)
        {
            throw new InvalidOperationException("auto_start_value_not_allowed");
        }
        if (request.Command == PipeCommandKind.RedeemPromo)
        {
            // Normalises the code before checking it. For example, " mir-2345 6789 " becomes
            // "MIR23456789". A null PromoCode stays null and fails the Length pattern below.
            var code = request.PromoCode?.Trim()
                .ToUpperInvariant()
                .Replace("-", string.Empty, StringComparison.Ordinal)
                .Replace(" ", string.Empty, StringComparison.Ordinal);
            const string characters = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
            if (code is not { Length: 19 } || !code.StartsWith("MIR", StringComparison.Ordinal)
                || code[3..].Any(character => !characters.Contains(character)))
            {
                throw new InvalidOperationException("promo_code_invalid");
            }
        }
        // Tests the raw PromoCode, so even an empty string is rejected for other commands.
        if (request.Command != PipeCommandKind.RedeemPromo && request.PromoCode != null)
        {
            throw new InvalidOperationException("promo_code_not_allowed");
        }
    }
}
