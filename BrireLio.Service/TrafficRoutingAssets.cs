/*
 * Makes sure the two routing data files named by a profile's traffic policy are present and
 * verified in a cache folder, and returns that folder. The folder name is derived from the
 * policy's revision and both pinned hashes. A file already in the cache is kept if its size and
 * hash match. Otherwise it is copied from the bundled file when its pinned hash equals the hash
 * passed in here, or else downloaded over HTTPS with checked redirects. New content goes to a
 * ".new" file and replaces the target only after it matches.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace BrireLio.Service;

/// <summary>Downloads and activates routing data only after pinned size and SHA-256 match.</summary>
public static class TrafficRoutingAssets
{
    /// <summary>
    /// Limit on downloaded bytes. The running total is checked before each chunk is written, so no
    /// more than this many bytes reach the file.
    /// </summary>
    const int MaximumBytes = 2_000_000;

    public static async Task<string> EnsureAsync(string profileJson, CancellationToken cancellationToken)
    {
        var policy = TrafficRoutingPolicy.FromProfile(profileJson);
        // CacheDirectory checks the three hashes again itself, so it can also be called on its
        // own.
        var cache = CacheDirectory(ServicePaths.RoutingAssets, policy.SourceRevision, policy.GeoIp.Sha256,
            policy.GeoSite.Sha256);
        Directory.CreateDirectory(cache);
        await EnsureOneAsync(cache, "geoip.dat", policy.GeoIp, ServicePaths.BundledGeoIp,
            "ca55c105d274b55e1f047bc69dba1749180b7f22ad833662c267b7ea942020a7",
            cancellationToken).ConfigureAwait(false);
        await EnsureOneAsync(cache, "geosite.dat", policy.GeoSite, ServicePaths.BundledGeoSite,
            "679ca63f0d7767ada2696e606168c5b766268db81eae1f6d952b86e3610069e1",
            cancellationToken).ConfigureAwait(false);
        return cache;
    }

    internal static string CacheDirectory(string root, string sourceRevision, string geoIpSha256, string geoSiteSha256)
    {
        if (new[] { sourceRevision, geoIpSha256, geoSiteSha256 }
            .Any(value => !Regex.IsMatch(value, "^[0-9a-f]{64}$", RegexOptions.CultureInvariant)))
        {
            throw new InvalidOperationException("traffic_policy_revision_invalid");
        }
        // The folder name is the lowercase hex SHA-256 of the three values joined by newlines.
        // Changing any one of them gives a new folder, so files cached under an older policy are
        // never reused.
        var identity = Convert.ToHexString(
            SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(
                $"{sourceRevision}\n{geoIpSha256}\n{geoSiteSha256}"))).ToLowerInvariant();
        return Path.Combine(root, identity);
    }

    static async Task EnsureOneAsync(string cache, string name, TrafficRoutingAsset expected, string bundled,
        string bundledHash, CancellationToken cancellationToken)
    {
        var target = Path.Combine(cache, name);
        // If the cached file already has the expected size and hash, nothing is copied or fetched.
        if (Valid(target, expected)) return;
        var temporary = target + ".new";
        try
        {
            // The bundled copy is used only when the policy pins exactly the hash this caller
            // supplies. It is still checked by Valid afterwards.
            if (expected.Sha256 == bundledHash)
            {
                if (!File.Exists(bundled)) throw new InvalidOperationException("traffic_asset_bundled_missing");
                File.Copy(bundled, temporary, overwrite: true);
            }
            else
            {
                await DownloadAsync(expected.Url, temporary, cancellationToken).ConfigureAwait(false);
            }
            if (!Valid(temporary, expected)) throw new InvalidOperationException("traffic_asset_hash_mismatch");
            // Overwrite is needed because the target may exist with outdated content.
            File.Move(temporary, target, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone. Cleanup errors are ignored so
            // they cannot hide the original exception.
            try { File.Delete(temporary); } catch { }
        }
    }

    static async Task DownloadAsync(string initial, string target, CancellationToken cancellationToken)
    {
        // Automatic redirects are off so that every hop passes ValidateUrl. The loop makes at most
        // four requests; a redirect on the fourth ends in traffic_asset_redirect_invalid.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("BRIRELIO-routing/1");
        var uri = new Uri(initial);
        for (var redirect = 0; redirect < 4; redirect++)
        {
            // Only the first request is held to the github.com rule alone. Later hops may also go
            // to the asset host.
            ValidateUrl(uri, redirect > 0);
            using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Redirect or
                HttpStatusCode.RedirectMethod or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
            {
                var location = response.Headers.Location ?? throw new InvalidOperationException("traffic_asset_redirect_invalid");
                // A relative Location is resolved against the URL that returned it.
                uri = location.IsAbsoluteUri ? location : new Uri(uri, location);
                continue;
            }
            if (response.StatusCode != HttpStatusCode.OK) throw new InvalidOperationException("traffic_asset_download_failed");
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: 16 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous);
            var buffer = new byte[16 * 1024];
            var total = 0;
            while (true)
            {
                var read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (read == 0) break;
                total += read;
                // For example, with 1,990,000 bytes already read, a further 16,384-byte read
                // pushes the total past the limit and throws before that chunk is written.
                if (total > MaximumBytes) throw new InvalidOperationException("traffic_asset_too_large");
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            return;
        }
        throw new InvalidOperationException("traffic_asset_redirect_invalid");
    }

    static void ValidateUrl(Uri value, bool allowAssetHost)
    {
        if (value.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(value.UserInfo) ||
            !string.IsNullOrEmpty(value.Fragment) || !value.IsDefaultPort)
        {
            throw new InvalidOperationException("traffic_asset_url_invalid");
        }
        // A github.com URL must have no query and a release-download path whose file is geoip.dat
        // or geosite.dat.
        if (value.Host == "github.com")
        {
            if (!string.IsNullOrEmpty(value.Query) || !Regex.IsMatch(value.AbsolutePath,
                    "^/frayZV/simple-ru-(geoip|geosite)/releases/download/[0-9A-Za-z._-]{1,64}/(geoip|geosite)\\.dat$",
                    RegexOptions.CultureInvariant))
            {
                throw new InvalidOperationException("traffic_asset_url_invalid");
            }
            return;
        }
        // The asset host is accepted only after a redirect, and only with a non-empty path and
        // query.
        if (!allowAssetHost || value.Host != "release-assets.githubusercontent.com" ||
            string.IsNullOrEmpty(value.AbsolutePath) || string.IsNullOrEmpty(value.Query))
        {
            throw new InvalidOperationException("traffic_asset_url_invalid");
        }
    }

    static bool Valid(string path, TrafficRoutingAsset expected)
    {
        // Size is compared first, so a file of the wrong length is rejected without reading and
        // hashing it.
        if (!File.Exists(path) || new FileInfo(path).Length != expected.ByteCount) return false;
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
        return hash == expected.Sha256;
    }
}
