using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AlvoMex.Windows;

/// <summary>
/// A build the server offers as newer than this one.
/// </summary>
internal sealed record WindowsRelease(string Version, string DownloadUrl, string? Notes);

/// <summary>
/// Asks the site whether a newer build exists.
///
/// Anything the asking fails at has to stay silent: no network, a changed
/// payload, or a server that does not know about the caller all mean
/// "nothing to say".
/// </summary>
internal static class UpdateCheck
{
    const string Endpoint = "https://alvomex.example/api/v1/releases/latest?platform=windows";

    /// <summary>
    /// Never throws. A failed check is the same as no update being available:
    /// the market always wins over a dialog about it.
    /// </summary>
    public static async Task<WindowsRelease?> LatestAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // ALVOMEX_UPDATE_URL asks another server (staging, a LAN server), as ALVOMEX_APP_URL opens another site.
            string? endpoint = Environment.GetEnvironmentVariable("ALVOMEX_UPDATE_URL");
            // An empty or blank override means the default endpoint.
            if (string.IsNullOrWhiteSpace(endpoint)) endpoint = Endpoint;

            // The 10-second timeout surfaces as a cancellation exception, which the catch below
            // turns into null.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("AlvoMexWindows/" + Program.Version);

            using HttpResponseMessage response = await http.GetAsync(endpoint, cancellationToken)
                                                           .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;

            using var payload = await response.Content.ReadAsStreamAsync(cancellationToken)
                                                    .ConfigureAwait(false);
            using JsonDocument doc = await JsonDocument.ParseAsync(payload, cancellationToken: cancellationToken)
                                                       .ConfigureAwait(false);

            // Expected shape: a root object with a "release" object holding version, downloadUrl
            // and notes. A null release means nothing newer, and a root that is not an object
            // throws into the catch.
            if (!doc.RootElement.TryGetProperty("release", out JsonElement release) ||
                release.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            {
                return null;
            }

            // GetString throws for a number or any other non-string value, and that also ends in
            // the catch.
            string? version = release.TryGetProperty("version", out var v) ? v.GetString() : null;
            string? url     = release.TryGetProperty("downloadUrl", out var u) ? u.GetString() : null;
            string? notes   = release.TryGetProperty("notes", out var n) ? n.GetString() : null;

            if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(url))
                return null;

            // Offer only a genuine upgrade, never the build already running
            // and never what looks like a downgrade.
            if (!Version.TryParse(version, out var offered) ||
                !Version.TryParse(Program.Version, out var running) ||
                offered <= running)
            {
                return null;
            }

            // Both strings were checked for blanks above; the ! only quiets the nullability
            // analysis.
            return new WindowsRelease(version!, url!, notes);
        }
        catch
        {
            // Offline, DNS, timeout, a payload that is not what we expect:
            // whatever it was, the app should keep working untouched.
            return null;
        }
    }
}
