/*
 * Holds the state of a pending pairing, with a rule for when it may be reused, and defines two
 * exceptions for control requests. Classify builds each ControlTransportException: it walks an
 * error's inner-exception chain for an HTTP status and a socket error, then derives a code and a
 * retryable flag from them and from the outer exception type.
 */
using System.Net;

namespace BrireLio.Service;

public sealed record PendingPairingState(
    string PairingKey,
    string LocalSecret,
    string IdempotencyKey,
    string DisplayCode,
    string VisualFingerprint,
    DateTimeOffset ExpiresAt,
    string TelegramStartParameter,
    string PreparationStatus = "pending",
    string? ActivationSecret = null,
    string PreparationStage = "configuring",
    string? AccessStatus = null,
    DateTimeOffset? ConfirmationExpiresAt = null)
{
    /// <summary>
    /// Reusable only before ExpiresAt, and then only while preparing or, with no activation secret
    /// yet, before a set ConfirmationExpiresAt; a pending state with no confirmation deadline is
    /// not reusable.
    /// </summary>
    public bool CanReuse(DateTimeOffset now)
        => ExpiresAt > now && (PreparationStatus == "preparing"
            || (ActivationSecret is null && ConfirmationExpiresAt is { } confirmationExpiresAt
                && confirmationExpiresAt > now));
}

/// <summary>
/// The code becomes both Code and the exception message.
/// </summary>
public sealed class ControlApiException(string code) : InvalidOperationException(code)
{
    public ControlApiException(string code, string message) : this(code) { }
    public string Code { get; } = code;
}

/// <summary>
/// A control request failed before an application response could be read.
/// It carries only pre-existing endpoint and diagnostic details, never bearer
/// tokens, PSKs or server-config payloads.
/// </summary>
public sealed class ControlTransportException : HttpRequestException
{
    /// <summary>
    /// Private, so Classify is the only way to build one; code doubles as the base message, and
    /// httpStatus is also passed to the base.
    /// </summary>
    private ControlTransportException(
        string code,
        string stage,
        string host,
        string path,
        HttpStatusCode? httpStatus,
        string? innerType,
        System.Net.Sockets.SocketError? socketError,
        int? nativeError,
        bool retryable,
        Exception innerException)
        : base(code, innerException, httpStatus)
    {
        Code = code;
        Stage = stage;
        Host = host;
        Path = path;
        HttpStatus = httpStatus;
        InnerType = innerType;
        SocketError = socketError;
        NativeError = nativeError;
        Retryable = retryable;
    }

    public string Code { get; }
    public string Stage { get; }
    public string Host { get; }
    public string Path { get; }
    public HttpStatusCode? HttpStatus { get; }
    public string? InnerType { get; }
    public System.Net.Sockets.SocketError? SocketError { get; }
    public int? NativeError { get; }
    public bool Retryable { get; }

    internal static ControlTransportException Classify(
        Exception error,
        Uri origin,
        string safePath,
        string stage)
    {
        HttpStatusCode? httpStatus = null;
        System.Net.Sockets.SocketException? socketException = null;
        var current = error;
        // Scans at most 12 levels; ??= keeps the outermost status found, and the first
        // SocketException met is kept.
        for (var depth = 0; current is not null && depth < 12; current = current.InnerException, depth++)
        {
            if (current is HttpRequestException request && request.StatusCode is { } status)
            {
                httpStatus ??= status;
            }

            if (current is System.Net.Sockets.SocketException socket && socketException is null)
            {
                socketException = socket;
            }
        }

        // Access counts as denied when the socket error code says so or the raw native code is
        // 10013, even if SocketErrorCode differs.
        var accessDenied = socketException is { SocketErrorCode: System.Net.Sockets.SocketError.AccessDenied }
            or { NativeErrorCode: 10013 };
        var retryable = socketException?.SocketErrorCode is
            System.Net.Sockets.SocketError.NetworkDown
            or System.Net.Sockets.SocketError.NetworkUnreachable
            or System.Net.Sockets.SocketError.NetworkReset
            or System.Net.Sockets.SocketError.ConnectionAborted
            or System.Net.Sockets.SocketError.ConnectionReset
            or System.Net.Sockets.SocketError.ConnectionRefused
            or System.Net.Sockets.SocketError.HostDown
            or System.Net.Sockets.SocketError.HostUnreachable
            or System.Net.Sockets.SocketError.TryAgain;
        // Access denial outranks cancellation, and only the outer error is tested for
        // cancellation, so a cancellation wrapped inside another exception reports unreachable.
        var code = accessDenied
            ? "control_plane_socket_access_denied"
            : error is OperationCanceledException
                ? "control_plane_timeout"
                : "control_plane_unreachable";

        // A canceled request whose chain holds a ConnectionReset socket error yields
        // control_plane_timeout with Retryable true; access denial forces Retryable to false even
        // when the error code is in the retryable list.
        return new ControlTransportException(
            code,
            stage,
            origin.Host,
            safePath,
            httpStatus,
            error.InnerException?.GetType().Name ?? error.GetType().Name,
            socketException?.SocketErrorCode,
            socketException?.NativeErrorCode,
            retryable && !accessDenied,
            error);
    }
}
