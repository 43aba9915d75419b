/*
 * Exercises the update path against a fake HTTP handler that answers a redirect and then serves a
 * fixed installer. AppUpdateDownload is checked for redirect handling, hash verification, refusal
 * of insecure targets and leaving no file behind. AppUpdater is checked for its sequence of
 * stages. AppUpdateCard and the static helpers are checked for parsing rules, version ordering and
 * installer arguments.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using AldaLio.Core;
using AldaLio.Services;
using Xunit;

namespace AldaLio.Tests;

public class UpdateTests
{
    /// <summary>
    /// The byte cast wraps i modulo 256, so the 100,000 bytes are always the same and Hash matches
    /// them in every test.
    /// </summary>
    static readonly byte[] Installer = Enumerable.Range(0, 100_000).Select(i => (byte)i).ToArray();
    static readonly string Hash = Convert.ToHexString(SHA256.HashData(Installer));

    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so each call yields a fresh file name.
    /// </summary>
    static string TempPath() => Path.Combine(Path.GetTempPath(), "aldalio-update-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A request to /start gets 302 Found pointing at redirect, or at the relative /files/setup.exe
    /// by default; any other path gets the installer bytes.
    /// </summary>
    static FakeServer Host(string? redirect = null) => new(seen => seen.Uri.AbsolutePath == "/start"
        ? new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri(redirect ?? "/files/setup.exe", UriKind.RelativeOrAbsolute) } }
        : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Installer) });

    [Fact]
    public async Task DownloadFollowsARelativeRedirectAndChecksTheHash()
    {
        var server = Host();
        var path = TempPath();
        var progress = new List<double?>();

        await AppUpdateDownload.Download(new HttpClient(server), new AppUpdateCard("Update", "New", "https://rewriter.example/start", "1.2.0", Hash), path, progress.Add, CancellationToken.None);

        Assert.Equal(Installer, File.ReadAllBytes(path));
        // The relative Location resolves against the https start URL, so the second recorded
        // request keeps the same host.
        Assert.Equal("https://rewriter.example/files/setup.exe", server.Requests[1].Uri.ToString());
        Assert.Equal(1.0, progress.Last());
        File.Delete(path);
    }

    [Fact]
    public async Task DownloadRefusesAWrongHashAndAnInsecureRedirectAndLeavesNoFile()
    {
        var path = TempPath();
        // The expected hash has SHA-256 hex length but is not Hash, so only the verification step
        // can reject it.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => AppUpdateDownload.Download(new HttpClient(Host()),
            new AppUpdateCard("Update", "New", "https://rewriter.example/start", "1.2.0", new string('0', 64)), path, _ => { }, CancellationToken.None));
        Assert.Contains("failed verification", wrong.Message);
        Assert.False(File.Exists(path));

        // The start URL is https but the redirect points to plain http, which must be refused.
        var insecure = await Assert.ThrowsAsync<InvalidOperationException>(() => AppUpdateDownload.Download(new HttpClient(Host("http://rewriter.example/setup.exe")),
            new AppUpdateCard("Update", "New", "https://rewriter.example/start", "1.2.0", Hash), path, _ => { }, CancellationToken.None));
        Assert.Contains("not secure", insecure.Message);
    }

    [Fact]
    public async Task UpdaterGoesToErrorWithTheUsersMessageAndDismissReturnsToIdle()
    {
        var updater = new AppUpdater();
        var changes = new List<AppUpdateStage>();
        updater.Changed += () => changes.Add(updater.State.Stage);
        var exited = false;

        // The card carries no version or hash.
        await updater.Update(new AppUpdateCard("Update", "New", "https://rewriter.example/start"), () => exited = true);

        Assert.False(exited);
        Assert.Equal(AppUpdateStage.Error, updater.State.Stage);
        Assert.Equal("This update is not ready yet. Try again later.", updater.State.Message);
        updater.Dismiss();
        // Changed fires once per stage change, so the list shows Downloading before Error and Idle
        // after Dismiss.
        Assert.Equal([AppUpdateStage.Downloading, AppUpdateStage.Error, AppUpdateStage.Idle], changes);
    }

    [Fact]
    public void UpdateCardRulesVersionsAndInstallerArguments()
    {
        var card = new JsonObject { ["appUpdates"] = new JsonObject { ["windows"] = new JsonObject
        {
            ["enabled"] = true, ["title"] = "AldaLio 1.2", ["message"] = "Faster.", ["url"] = "https://rewriter.example/setup.exe", ["version"] = "1.2", ["sha256"] = Hash,
        } } };
        Assert.Equal("1.2", AppUpdateCard.Read(card)!.Version);
        // With an http URL, Read throws rather than returning null.
        card["appUpdates"]!["windows"]!["url"] = "http://rewriter.example/setup.exe";
        Assert.Throws<InvalidOperationException>(() => AppUpdateCard.Read(card));

        // Components compare as numbers: 10 beats 9, where string order would not.
        Assert.True(AppUpdateDownload.CompareVersions("1.0.10", "1.0.9") > 0);
        // Missing trailing components count as zero.
        Assert.Equal(0, AppUpdateDownload.CompareVersions("1.2", "1.2.0.0"));

        Assert.Equal("/S /UPDATE /WAITPID=42 /D=/opt/AldaLio", AppUpdateDownload.InstallerArguments(42, "/opt/AldaLio"));
        Assert.Throws<InvalidOperationException>(() => AppUpdateDownload.InstallerArguments(42, "/opt/Alda\"Lio"));
    }
}
