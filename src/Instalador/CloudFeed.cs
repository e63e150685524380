/*
 * Reads a JSON release manifest from an update server, then downloads, verifies and unpacks the
 * zip it names. FetchAsync turns the manifest into a Latest record, and DownloadAndExtractAsync
 * consumes that record. The download streams the zip into the destination folder, reports progress
 * from 5 to 70 percent, checks the SHA-256 when one is given, and extracts into a payload
 * subfolder. Each call builds its own HttpClient with its own timeout.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Instalador;

/// <summary>
/// Public distribution manifest consumed by the installer without auth.
/// </summary>
internal static class CloudFeed
{
    /// <summary>
    /// The environment variable overrides the default server, and it is read once, when the class
    /// is first used.
    /// </summary>
    public static readonly string BaseUrl = Environment.GetEnvironmentVariable("DESKZONES_UPDATES_URL") ?? "https://updates.vendor.example";
    public static readonly string FeedUrl = BaseUrl + "/latest.json";

    public sealed class Latest
    {
        public string Version { get; init; } = "";
        public string Notes { get; init; } = "";
        public string Zip { get; init; } = "";
        public string Setup { get; init; } = "";
        public string Sha256 { get; init; } = "";
        /// <summary>
        /// Trimming the joining slashes leaves exactly one, e.g. base "x/" and zip "/pkg.zip" give
        /// "x/pkg.zip".
        /// </summary>
        public string ZipUrl => BaseUrl.TrimEnd('/') + "/" + Zip.TrimStart('/');
    }

    public static async Task<Latest> FetchAsync()
    {
        using var http = CreateClient(TimeSpan.FromSeconds(25));
        var json = await http.GetStringAsync(FeedUrl).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        // Missing or null keys become empty strings instead of failing.
        return new Latest
        {
            Version = GetStr(r, "version"),
            Notes = GetStr(r, "notes"),
            Zip = GetStr(r, "zip"),
            Setup = GetStr(r, "setup"),
            Sha256 = GetStr(r, "sha256"),
        };
    }

    public static async Task<string> DownloadAndExtractAsync(Latest latest, string destDir,
        Action<int>? progress)
    {
        if (string.IsNullOrWhiteSpace(latest.Zip))
            throw new InvalidOperationException("Cloud feed has no zip.");

        Directory.CreateDirectory(destDir);
        // Only the file name part of the zip path is kept, so the download lands directly in
        // destDir.
        var zipPath = Path.Combine(destDir, Path.GetFileName(latest.Zip));
        progress?.Invoke(5);

        using var http = CreateClient(TimeSpan.FromMinutes(15));
        // ResponseHeadersRead returns once the headers arrive, so the body can be streamed and
        // counted instead of buffered.
        using var resp = await http.GetAsync(latest.ZipUrl, HttpCompletionOption.ResponseHeadersRead)
            .ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        long total = resp.Content.Headers.ContentLength ?? -1;
        using var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var fs = File.Create(zipPath);
        var buf = new byte[128 * 1024];
        long read = 0;
        int n;
        while ((n = await src.ReadAsync(buf).ConfigureAwait(false)) > 0)
        {
            await fs.WriteAsync(buf.AsMemory(0, n)).ConfigureAwait(false);
            read += n;
            // The download maps to 5–55 percent, e.g. 30 MB of 60 MB gives 5 + 25 = 30. Without a
            // Content-Length, no progress is reported inside the loop.
            if (total > 0) progress?.Invoke(5 + (int)(read * 50d / total));
        }
        await fs.FlushAsync().ConfigureAwait(false);
        // The file must be closed before hashing and extraction reopen it.
        fs.Close();

        // An empty manifest hash skips verification. The comparison ignores case and whitespace
        // around the manifest value.
        if (!string.IsNullOrWhiteSpace(latest.Sha256))
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            var hash = Convert.ToHexString(sha.ComputeHash(File.ReadAllBytes(zipPath)))
                .ToLowerInvariant();
            if (!hash.Equals(latest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("SHA-256 mismatch.");
        }

        progress?.Invoke(58);
        var extractDir = Path.Combine(destDir, "payload");
        // An existing payload is deleted first because ExtractToDirectory throws on files that
        // already exist.
        if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
        ZipFile.ExtractToDirectory(zipPath, extractDir);
        progress?.Invoke(70);
        return extractDir;
    }

    /// <summary>
    /// A value that is neither a string nor null makes GetString throw.
    /// </summary>
    private static string GetStr(JsonElement r, string name)
        => r.TryGetProperty(name, out var e) ? (e.GetString() ?? "") : "";

    private static HttpClient CreateClient(TimeSpan timeout)
    {
        var c = new HttpClient { Timeout = timeout };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("DeskZonesSetup");
        return c;
    }
}
