using System.Security.Cryptography;
using System.Text.Json;

namespace BrireLio.Core;

/// <summary>What the app shows about diagnostics; PendingEvents counts events not yet accepted.</summary>
public sealed record DiagnosticStatus(bool Active, bool Automatic, string Delivery, int PendingEvents);

/// <summary>
/// Keeps the last 100 events of the current consent and builds reports from them. Nothing is
/// recorded while inactive; a report once handed out for sending keeps its id until the events it
/// covers are acknowledged or new ones arrive.
/// </summary>
public sealed class DiagnosticJournal
{
    private const int MaximumEvents = 100;
    public static JsonSerializerOptions JsonOptions { get; } = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private Saved value = Saved.Inactive;

    public bool Active => value.Active;
    public bool Automatic => value.Active && value.Automatic;

    public void Restore(string json)
    {
        var restored = JsonSerializer.Deserialize<Saved>(json, JsonOptions) ?? throw new JsonException();
        value = restored with { Events = restored.Events.TakeLast(MaximumEvents).ToArray() };
    }

    public void Disable() => value = Saved.Inactive;

    /// <summary>A new consent starts a new session with no events; an active one only changes mode.</summary>
    public void Enable(bool automatic)
    {
        if (value.Active) { value = value with { Automatic = automatic }; return; }
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        value = Saved.Inactive with { Active = true, Automatic = automatic, Consent = RandomId(), SessionId = RandomId(),
            SessionStartedAtMs = now, ConsentUntilMs = now + (long)TimeSpan.FromDays(30).TotalMilliseconds };
    }

    public DiagnosticStatus Status(string delivery) => new(Active, Automatic, delivery, value.Events.Length);

    public void Record(string kind, string code, string state)
    {
        if (!value.Active) return;
        DiagnosticEvent recorded = new(value.Seq + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), kind, code, state);
        value = value with { Seq = recorded.Seq, Events = [.. value.Events.TakeLast(MaximumEvents - 1), recorded] };
    }

    /// <summary>
    /// Keeps the context current and records a "state" event only when the connection state, the
    /// route role or the network transport changed since the last observation.
    /// </summary>
    public void Observe(ClientSnapshot snapshot, string role, string transport)
    {
        if (!value.Active) return;
        var safety = snapshot.Safety;
        var state = safety.State.ToString().ToLowerInvariant();
        value = value with { Context = new(transport, role, snapshot.Subscription.ProfileSequence,
            !safety.ProtectionStateKnown ? "unknown" : safety.ProtectionEngaged ? "engaged" : "released") };
        var observed = $"{state}|{role}|{transport}";
        if (observed == value.Observed) return;
        value = value with { Observed = observed };
        Record("state", snapshot.DiagnosticCode ?? safety.MessageCode ?? "none", state);
    }

    /// <summary>A preview of everything recorded so far; without events only when includeEmpty.</summary>
    public DiagnosticReport? Snapshot(string appVersion, string osVersion, bool includeEmpty) =>
        !value.Active || value.Events.Length == 0 && !includeEmpty ? null : Report(RandomId(), value.Events, appVersion, osVersion);

    /// <summary>The report to send: null without new events unless manual.</summary>
    public DiagnosticReport? Pending(string appVersion, string osVersion, bool manual)
    {
        if (!value.Active || value.Events.Length == 0 && !manual) return null;
        var upTo = value.Events.Length == 0 ? value.Seq : value.Events[^1].Seq;
        if (value.PendingId is null || value.PendingUpTo != upTo) value = value with { PendingId = RandomId(), PendingUpTo = upTo };
        return Report(value.PendingId!, value.Events, appVersion, osVersion);
    }

    /// <summary>Drops the events the acknowledged report carried; later events stay.</summary>
    public void Acknowledge(string reportId)
    {
        if (!value.Active || value.PendingId != reportId) return;
        value = value with { Events = value.Events.Where(e => e.Seq > value.PendingUpTo).ToArray(), PendingId = null, PendingUpTo = 0 };
    }

    public string? Save() => value.Active ? JsonSerializer.Serialize(value, JsonOptions) : null;

    private DiagnosticReport Report(string reportId, DiagnosticEvent[] events, string appVersion, string osVersion) =>
        new("brirelio.diagnostics.v1", reportId, value.SessionId, value.Consent, appVersion, "windows", osVersion,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), value.SessionStartedAtMs, value.ConsentUntilMs, value.Context, events);

    private static string RandomId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    private sealed record Saved(bool Active, bool Automatic, string Consent, string SessionId, long SessionStartedAtMs,
        long ConsentUntilMs, int Seq, DiagnosticContext Context, DiagnosticEvent[] Events, string? Observed,
        string? PendingId, int PendingUpTo)
    {
        public static Saved Inactive { get; } = new(false, false, "", "", 0, 0, 0, new(), [], null, null, 0);
    }
}
