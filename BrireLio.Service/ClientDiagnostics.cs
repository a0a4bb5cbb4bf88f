/*
 * Keeps a diagnostic journal and its delivery state in one file, encrypted with machine-scope
 * DPAPI, and reloads it on construction. Unless the user has explicitly chosen, automatic
 * collection is switched on. Every public method works under one lock and saves after changing
 * state. Enable and Disable bump a generation counter and cancel a consent token, so a send
 * already running is aborted and its outcome ignored. SendAsync lets one send run at a time and
 * backs off after failures.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrireLio.Core;

namespace BrireLio.Service;

public sealed class ClientDiagnostics {
  /// <summary>
  /// Protect and Unprotect must use the same entropy, or the saved file can no longer be read back.
  /// </summary>
  static readonly byte[] Entropy = "BRIRELIO-Diagnostics-v1"u8.ToArray();
  /// <summary>
  /// Drops any text after '+', so "1.2.3+abc" reports "1.2.3"; the constant is used only when the
  /// attribute is missing.
  /// </summary>
  static string Version => typeof(ClientDiagnostics).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false).OfType<System.Reflection.AssemblyInformationalVersionAttribute>().SingleOrDefault()?.InformationalVersion.Split('+')[0] ?? "0.1.5";
  static string OsVersion => Environment.OSVersion.Version.ToString();
  readonly DiagnosticJournal journal = new();
  readonly object sync = new();
  readonly SemaphoreSlim sender = new(1, 1);
  CancellationTokenSource consent = new();
  long generation;
  /// <summary>
  /// True once Enable or Disable has run; from then on EnsureAutomatic leaves the journal alone.
  /// </summary>
  bool chosen;
  int failures;
  long nextAttempt;
  string delivery = "not_sent";
  /// <summary>
  /// The last payload written, so Persist can skip writes that would be identical.
  /// </summary>
  string? persisted;
  readonly string path = Path.Combine(ServicePaths.ProgramDataRoot, "state", "diagnostics.bin");
  public ClientDiagnostics() {
    try {
      if (File.Exists(path)) {
        // Files over 200,000 bytes throw into the outer catch, which disables the journal and
        // marks storage as failed.
        if (new FileInfo(path).Length > 200_000) throw new IOException();
        byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.LocalMachine);
        try {
          Saved saved = JsonSerializer.Deserialize<Saved>(raw) ?? throw new JsonException();
          // Clamps untrusted values: failures stay within 0 to 8, and nextAttempt is at most an
          // hour ahead. Any other delivery value, such as "sending" saved mid-send, reloads as
          // "not_sent".
          if (saved.Journal is not null) journal.Restore(saved.Journal); chosen = saved.Chosen; failures = Math.Clamp(saved.Failures, 0, 8); nextAttempt = Math.Clamp(saved.NextAttempt, 0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 3_600_000); delivery = saved.Delivery is "accepted" or "retry_pending" or "paused" ? saved.Delivery : "not_sent";
        } finally { CryptographicOperations.ZeroMemory(raw); }
      }
    } catch { journal.Disable(); delivery = "local_storage_failed"; }
    EnsureAutomatic(); Persist();
  }

  public DiagnosticStatus Status { get { lock (sync) { EnsureAutomatic(); Persist(); return journal.Status(delivery); } } }

  public void Enable(bool auto) {
    // Cancelling the old token aborts a running send, and the new generation makes its result
    // ignored. The first send can come no sooner than 5 minutes; if the choice can't be saved,
    // collection is turned off.
    lock (sync) { consent.Cancel(); consent.Dispose(); consent = new(); generation++; chosen = true; journal.Enable(auto); failures = 0; nextAttempt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 300_000; delivery = "waiting"; if (!Persist()) journal.Disable(); }
  }

  public void Disable() { lock (sync) { generation++; consent.Cancel(); consent.Dispose(); consent = new(); chosen = true; journal.Disable(); failures = 0; nextAttempt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 300_000; delivery = "not_sent"; Persist(); } }
  public void Record(string code, string kind = "ui") { lock (sync) { EnsureAutomatic(); journal.Record(kind, code, "unknown"); Persist(); } }

  public void Observe(ClientSnapshot snapshot, string role = "unknown") {
    lock (sync) {
      EnsureAutomatic(); string transport = "unknown";
      try {
        // Counts only adapters that are up and have a gateway, leaving out the one named BRIRELIO;
        // if the query throws, transport stays "unknown".
        System.Net.NetworkInformation.NetworkInterface[] interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Where(adapter => adapter.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up && adapter.Name != "BRIRELIO" && adapter.GetIPProperties().GatewayAddresses.Count > 0).ToArray();
        // Wi-Fi wins over Ethernet; no matching adapter gives "offline".
        transport = interfaces.Any(adapter => adapter.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211) ? "wifi" : interfaces.Any(adapter => adapter.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet) ? "ethernet" : interfaces.Length == 0 ? "offline" : "unknown";
      } catch {}
      journal.Observe(snapshot, role, transport); Persist();
    }
  }

  /// <summary>
  /// Does nothing if the user chose or automatic collection is already on.
  /// </summary>
  void EnsureAutomatic() { if (chosen || journal.Active && journal.Automatic) return; journal.Enable(true); failures = 0; nextAttempt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 300_000; delivery = "waiting"; }
  public JsonElement? Preview() { lock (sync) { DiagnosticReport? report = journal.Snapshot(Version, OsVersion, true); Persist(); return report is null ? null : JsonSerializer.SerializeToElement(report, DiagnosticJournal.JsonOptions); } }

  public async Task SendAsync(Func<JsonElement, CancellationToken, Task> send, bool manual, CancellationToken cancellationToken) {
    // A zero timeout makes a concurrent caller return at once instead of queueing.
    if (!await sender.WaitAsync(0, cancellationToken).ConfigureAwait(false)) return;
    try {
      // A manual call may send a second pending report after the first is accepted; any failure
      // ends the call.
      for (int attempt = 0; attempt < (manual ? 2 : 1); attempt++) {
        // Automatic sends stop after 8 failures or before nextAttempt. The epoch and token are
        // captured here so later changes of consent can be detected.
        DiagnosticReport? report; long epoch; CancellationToken consentToken; lock (sync) { if (!journal.Active || (!manual && (!journal.Automatic || failures >= 8 || DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < nextAttempt))) { Persist(); return; } report = journal.Pending(Version, OsVersion, manual); if (report is null) return; epoch = generation; consentToken = consent.Token; delivery = "sending"; if (!Persist()) return; }
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, consentToken); linked.CancelAfter(TimeSpan.FromSeconds(45));
        // Sending times out after 45 seconds. On failure the wait is 60,000 << failures ms, capped
        // at one hour: 1 failure waits 2 minutes, and 6 would be 3,840,000, so the one-hour cap
        // applies.
        try { linked.Token.ThrowIfCancellationRequested(); JsonElement element = JsonSerializer.SerializeToElement(report, DiagnosticJournal.JsonOptions); await send(element, linked.Token).ConfigureAwait(false); lock (sync) { if (epoch != generation || !journal.Active) return; journal.Acknowledge(report.ReportId); failures = 0; delivery = "accepted"; nextAttempt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 300_000; Persist(); } }
        catch { lock (sync) { if (epoch != generation || !journal.Active) return; failures = Math.Min(8, failures + 1); delivery = failures >= 8 ? "paused" : "retry_pending"; nextAttempt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + Math.Min(3_600_000, 60_000 << Math.Min(6, failures)); Persist(); return; } }
      }
    } finally { sender.Release(); }
  }

  bool Persist() {
    try {
      // With nothing to keep and no user choice, both files are deleted.
      string? serialized = journal.Save(); if (serialized is null && !chosen) { File.Delete(path); File.Delete(path + ".new"); persisted = null; return true; }
      string payload = JsonSerializer.Serialize(new Saved(serialized, failures, nextAttempt, delivery, chosen)); if (payload == persisted) return true;
      Directory.CreateDirectory(Path.GetDirectoryName(path)!); byte[] raw = Encoding.UTF8.GetBytes(payload);
      try {
        byte[] protectedBytes = ProtectedData.Protect(raw, Entropy, DataProtectionScope.LocalMachine);
        // Writing a temp file through to disk, then replacing the original, leaves either the old
        // or the new file whole.
        using (FileStream temporary = new(path + ".new", FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { temporary.Write(protectedBytes); temporary.Flush(true); }
        File.Move(path + ".new", path, true); persisted = payload;
      } finally { CryptographicOperations.ZeroMemory(raw); }
      return true;
    } catch { delivery = journal.Active ? "local_storage_failed" : "cleanup_pending"; return false; }
  }
  sealed record Saved(string? Journal, int Failures, long NextAttempt, string Delivery, bool Chosen = false);
}
