/*
 * Runs in the shared "feed" collection, so the local feed server is up. The first test checks the
 * metadata FetchAsync reads for 1.0.0 and that extraction yields DeskZones.exe. It also checks
 * that download progress ends at 70, which leaves 70 to 100 for Form1's copy loop. The second test
 * checks the two InvalidOperationException messages for a replaced hash and for a feed entry
 * without a zip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Instalador;
using Xunit;

namespace Installer.Tests;

[Collection("feed")]
public class CloudFeedTests
{
    /// <summary>
    /// A fresh random temp folder for each test instance, used as the extraction target.
    /// </summary>
    private readonly string dest = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    [Fact]
    public async Task FetchesAndExtractsTheServedZip()
    {
        var latest = await CloudFeed.FetchAsync();
        Assert.Equal("1.0.0", latest.Version);
        Assert.Equal("DeskZones-1.0.0.zip", latest.Zip);
        Assert.Equal(64, latest.Sha256.Length);
        var progress = new List<int>();
        string payload = await CloudFeed.DownloadAndExtractAsync(latest, dest, progress.Add);
        Assert.True(File.Exists(Path.Combine(payload, "DeskZones.exe")));
        Assert.Equal(70, progress[progress.Count - 1]);
    }

    [Fact]
    public async Task RefusesAWrongHashAndAFeedWithoutZip()
    {
        var latest = await CloudFeed.FetchAsync();
        // Keeps the served zip name but swaps in a different hash, so the download succeeds and
        // verification is what throws.
        var wrong = new CloudFeed.Latest { Zip = latest.Zip, Sha256 = new string('0', 64) };
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => CloudFeed.DownloadAndExtractAsync(wrong, dest, null));
        Assert.Equal("SHA-256 mismatch.", ex.Message);
        ex = await Assert.ThrowsAsync<InvalidOperationException>(() => CloudFeed.DownloadAndExtractAsync(new CloudFeed.Latest(), dest, null));
        Assert.Equal("Cloud feed has no zip.", ex.Message);
    }
}
