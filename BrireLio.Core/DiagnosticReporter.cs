/*
 * Defines the immutable records of a diagnostic report: a context with defaults, numbered events,
 * and the report envelope that carries both.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrireLio.Core;

/// <summary>
/// Every field has a default, so new DiagnosticContext() gives "unknown" strings and sequence 0.
/// </summary>
public sealed record DiagnosticContext(
    string NetworkType = "unknown",
    string RouteRole = "unknown",
    long ProfileSequence = 0,
    string Protection = "unknown");

public sealed record DiagnosticEvent(int Seq, long AtMs, string Kind, string Code, string State);

public sealed record DiagnosticReport(string Schema, string ReportId, string SessionId,
    string Consent, string AppVersion, string Platform, string OsVersion,
    long CreatedAtMs, long SessionStartedAtMs, long ConsentUntilMs,
    DiagnosticContext Context, DiagnosticEvent[] Events);
