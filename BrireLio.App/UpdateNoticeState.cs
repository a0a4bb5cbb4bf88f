/*
 * Describes a server-published release and the remembered notice for an offered version, including
 * how often and when it was last shown.
 */
namespace BrireLio.App;

/// <summary>
/// A server-published release candidate.
/// </summary>
internal sealed record UpdateOffer(
    string Version,
    long VersionCode,
    Uri DownloadUri,
    long Bytes,
    string Sha256);

internal sealed record UpdateNoticeState(
    string? OfferedVersion = null,
    long OfferedVersionCode = 0,
    string? DownloadUrl = null,
    long Bytes = 0,
    string? Sha256 = null,
    int ShowCount = 0,
    DateTimeOffset? LastShownAt = null);
