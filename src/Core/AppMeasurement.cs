/*
 * Handles consent-based measurement of installs, activity and sign-ins, plus parsing and
 * downloading of app update offers. Start resets any earlier measurement choice once, sends any
 * queued revocations, reads the server config and may turn measurement on by default before
 * recording events. SetEnabled and the startup reset add revocations to a JSON list kept in Store,
 * and FlushRevocations sends and removes them under a lock. AppUpdateCard.Read checks an update
 * entry from a config object, and AppUpdateDownload checks the release fields, follows redirects,
 * limits the download size and verifies the file's SHA-256 before building the installer
 * arguments.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AldaLio.Core;

public static class AppMeasurement
{
    public static bool Configured { get; private set; }
    public static bool Enabled => Store.MeasurementEnabled;
    public static string? MeasurementId => Enabled ? Store.MeasurementId : null;
    /// <summary>
    /// The measurement id is added to the link only while measurement is enabled, because
    /// MeasurementId returns null otherwise.
    /// </summary>
    public static string CheckoutUrl => "https://shop.example/checkout#app=windows&email=" + Uri.EscapeDataString(Store.CloudEmail) + (MeasurementId is null ? "" : "&measurementId=" + MeasurementId);
    public const string Disclosure = "AldaLio shares installation, activity and sign-in events and verified purchases with Meta to measure Facebook ads. A hashed email and account identifier help match activity and purchases after sign-in. Your writing, prompts and API keys are never shared. You can turn this off anytime.";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Each SetEnabled call that passes the automatic guard increments this counter. An enable
    /// request compares it after its network call, so a choice made later always wins.
    /// </summary>
    private static long ChoiceRevision;
    /// <summary>
    /// Lets only one flush run at a time, so the same queued revocation is never sent or removed by
    /// two flushes at once.
    /// </summary>
    private static readonly SemaphoreSlim RevocationLock = new(1, 1);
    public static void DismissPrompt() => Store.MeasurementPromptSeen = true;
    public static async Task Start()
    {
        try
        {
            // The reset runs before the flush so that any revocation it queues goes out in the
            // same pass. If the flush fails, Start stops without fetching the config.
            ResetPrelaunchChoice();
            if (!await FlushRevocations()) return;
            var config = await Call("config", null);
            // Configured is true only when the server reports enabled and the preferences version
            // matches exactly. A missing or different value leaves it false.
            Configured = config["enabled"]?.GetValue<bool>() == true && config["preferencesVersion"]?.GetValue<string>() == "2026-11-22-matching";
            if (Configured && !Enabled && !Store.MeasurementPromptSeen) await SetEnabled(true, true);
            if (Enabled) await Record("first_open", "first-open");
            // The event id changes with each UTC day, so Record's sent check lets at most one
            // accepted active event through per day.
            if (Enabled) await Record("app_active", "active-" + DateTime.UtcNow.ToString("yyyy-MM-dd"));
        }
        catch { }
    }
    /// <summary>
    /// Sends a GET when body is null and a POST with a JSON body otherwise. The receipt is added as
    /// a bearer token. A non-success status throws, and the response must be a JSON object.
    /// </summary>
    private static async Task<JsonObject> Call(string operation, JsonObject? body, string? receipt = null)
    {
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, "https://api.example/api/measurement/" + operation);
        if (body is not null) request.Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        if (receipt is not null) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + receipt);
        using var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!.AsObject();
    }
    /// <summary>
    /// Runs once, guarded by the persisted flag. It queues any stored id and receipt for
    /// revocation, clears local state and shows the prompt again.
    /// </summary>
    private static void ResetPrelaunchChoice()
    {
        if (Store.MeasurementMatchingReset) return;
        QueueRevocation(Store.MeasurementId, Store.MeasurementReceipt);
        Store.ClearMeasurement();
        Store.MeasurementPromptSeen = false;
        Store.MeasurementMatchingReset = true;
    }
    /// <summary>
    /// Returns null on success or when there is nothing to do, and a message for the user
    /// otherwise. Automatic calls do nothing once measurement is enabled or the prompt has been
    /// seen.
    /// </summary>
    public static async Task<string?> SetEnabled(bool enabled, bool automatic = false)
    {
        if (automatic && (Enabled || Store.MeasurementPromptSeen)) return null;
        var revision = Interlocked.Increment(ref ChoiceRevision);
        // The revocation is queued and local state is cleared before any network call. A failed
        // flush is ignored because the entry stays queued for a later retry.
        if (!enabled)
        {
            DismissPrompt();
            var revokedId = Store.MeasurementId;
            var revokedReceipt = Store.MeasurementReceipt;
            QueueRevocation(revokedId, revokedReceipt);
            Store.ClearMeasurement();
            await FlushRevocations();
            return null;
        }
        if (Enabled) return null;
        if (!Configured) return "Measurement is not configured yet.";
        // Measurement cannot be enabled again until every earlier revocation has been sent.
        if (!await FlushRevocations()) return "Connect to the internet to sync your previous measurement choice.";
        try
        {
            var id = Guid.NewGuid().ToString();
            var receipt = (await Call("preferences", new() { ["measurementId"] = id, ["platform"] = "windows", ["enabled"] = true, ["choiceSource"] = automatic ? "default" : "settings" }))["receipt"]!.GetValue<string>();
            // Suppose this call took revision 3 and a disable during the await raised it to 4.
            // Since 3 is not 4, the new id is revoked instead of saved.
            if (revision != Interlocked.Read(ref ChoiceRevision))
            {
                QueueRevocation(id, receipt);
                await FlushRevocations();
                return null;
            }
            Store.SaveMeasurement(id, receipt);
            DismissPrompt();
            Registration();
            await Record("first_open", "first-open");
            return null;
        }
        catch { return "Couldn't save your measurement choice. Try again."; }
    }
    /// <summary>
    /// A null or empty stored value is treated as an empty list.
    /// </summary>
    private static JsonArray Revocations() => JsonNode.Parse(string.IsNullOrEmpty(Store.MeasurementRevocations) ? "[]" : Store.MeasurementRevocations)!.AsArray();
    private static void QueueRevocation(string? id, string? receipt)
    {
        // Entries without both an id and a receipt are never queued.
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(receipt)) return;
        var values = Revocations();
        values.Add(new JsonObject { ["id"] = id, ["receipt"] = receipt });
        Store.MeasurementRevocations = values.ToJsonString();
    }
    /// <summary>
    /// Returns true only when every queued entry has been sent. It stops at the first failure and
    /// leaves that entry and the ones after it queued.
    /// </summary>
    private static async Task<bool> FlushRevocations()
    {
        await RevocationLock.WaitAsync();
        try
        {
            foreach (var item in Revocations())
            {
                var id = item!["id"]!.GetValue<string>();
                try
                {
                    await Call("consent", new() { ["measurementId"] = id, ["platform"] = "windows", ["enabled"] = false }, item!["receipt"]!.GetValue<string>());
                    // The list is read again after each send and only entries with the sent id are
                    // removed, so entries queued during the await are kept.
                    var remaining = Revocations();
                    for (var i = remaining.Count - 1; i >= 0; i--) if (remaining[i]!["id"]!.GetValue<string>() == id) remaining.RemoveAt(i);
                    Store.MeasurementRevocations = remaining.ToJsonString();
                }
                catch { return false; }
            }
            return true;
        }
        finally { RevocationLock.Release(); }
    }
    /// <summary>
    /// Does nothing unless the user is signed in. A random event id means the sent check never
    /// skips this event.
    /// </summary>
    public static async Task Registration()
    {
        if (!Store.IsSignedIn) return;
        await Record("registration", "registration-" + Guid.NewGuid());
    }
    /// <summary>
    /// The id is captured before the call. An event is marked sent only if the server accepted it
    /// and measurement is still on with the same id. Failures are swallowed and leave the event
    /// unmarked.
    /// </summary>
    private static async Task Record(string type, string eventId)
    {
        if (!Enabled || !Configured || Store.MeasurementEventSent(eventId)) return;
        var id = Store.MeasurementId;
        try
        {
            var accepted = (await Call("event", new() { ["type"] = type, ["eventId"] = eventId, ["accountToken"] = Store.GetAppToken() }, Store.MeasurementReceipt))["accepted"]?.GetValue<bool>() == true;
            if (accepted && Enabled && id == Store.MeasurementId) Store.MarkMeasurementSent(eventId);
        }
        catch { }
    }
}
public sealed record AppUpdateCard(string Title, string Message, string Url, string? Version = null, string? Sha256 = null)
{
    /// <summary>
    /// Returns null when the platform has no card or the card is disabled. A missing required field
    /// throws, and validation runs even for a disabled card.
    /// </summary>
    public static AppUpdateCard? Read(JsonObject config, string platform = "windows")
    {
        var card = config["appUpdates"]?[platform] as JsonObject;
        if (card is null) return null;
        var enabled = card["enabled"]!.GetValue<bool>();
        var title = card["title"]!.GetValue<string>();
        var message = card["message"]!.GetValue<string>();
        var url = card["url"]!.GetValue<string>();
        var uri = new Uri(url);
        if (title.Trim().Length == 0 || title.Length > 80 || message.Length > 320 || url.Length > 2048 || uri.Scheme != "https" || uri.UserInfo.Length > 0)
            throw new InvalidOperationException("Invalid app update card.");
        var version = card["version"]?.GetValue<string>();
        var sha256 = card["sha256"]?.GetValue<string>();
        // Version and hash are checked together as soon as either one is present.
        if (version is not null || sha256 is not null) AppUpdateDownload.ValidateRelease(version, sha256);
        return enabled ? new(title, message, url, version, sha256) : null;
    }
}
public static class AppUpdateDownload
{
    /// <summary>
    /// The version needs two to four numeric parts and at most 40 characters, so "1.2" passes and
    /// "1" throws. The hash must be exactly 64 hexadecimal characters.
    /// </summary>
    public static void ValidateRelease(string? version, string? hash)
    {
        if (version is null || version.Length > 40 || !System.Text.RegularExpressions.Regex.IsMatch(version, @"^\d+(\.\d+){1,3}$") ||
            !Version.TryParse(version, out _) || hash is null ||
            !System.Text.RegularExpressions.Regex.IsMatch(hash, "^[a-fA-F0-9]{64}$"))
            throw new InvalidOperationException("This update is not ready yet. Try again later.");
    }
    public static int CompareVersions(string a, string b)
    {
        var left = Version.Parse(a); var right = Version.Parse(b);
        return new Version(left.Major, left.Minor, Math.Max(0, left.Build), Math.Max(0, left.Revision)).CompareTo(new Version(right.Major, right.Minor, Math.Max(0, right.Build), Math.Max(0, right.Revision)));
    }
    public static async Task Download(HttpClient http, AppUpdateCard card, string path, Action<double?> progress, CancellationToken cancellation)
    {
        ValidateRelease(card.Version, card.Sha256);
        var uri = new Uri(card.Url);
        try
        {
            // Redirects are followed by hand so the scheme, user info and host checks apply to
            // every hop, with at most 10 requests.
            for (var redirects = 0; redirects < 10; redirects++)
            {
                if (uri.Scheme != "https" || uri.UserInfo.Length > 0 || uri.Host.Length == 0)
                    throw new InvalidOperationException("The update link is not secure.");
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
                // A relative Location header is resolved against the current URI.
                if ((int)response.StatusCode is >= 300 and < 400) { var next = response.Headers.Location ?? throw new InvalidOperationException("The update link is unavailable."); uri = new Uri(uri, next); continue; }
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                // A declared length over 512 MiB fails early. The running count below also covers
                // a missing or understated length.
                if (total > 512L * 1024 * 1024) throw new InvalidOperationException("The update file is too large.");
                using var source = await response.Content.ReadAsStreamAsync(cancellation);
                // CreateNew throws if the file already exists.
                await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, useAsync: true);
                using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
                var buffer = new byte[65536]; long downloaded = 0; int read;
                while ((read = await source.ReadAsync(buffer, cancellation)) > 0)
                {
                    downloaded += read; if (downloaded > 512L * 1024 * 1024) throw new InvalidOperationException("The update file is too large.");
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellation); hash.AppendData(buffer, 0, read);
                    // Reports the fraction downloaded, or null when the length is unknown or zero.
                    progress(total is > 0 ? (double)downloaded / total.Value : null);
                }
                // The computed digest is compared in fixed time with the bytes decoded from the
                // expected hex string.
                if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), Convert.FromHexString(card.Sha256!)))
                    throw new InvalidOperationException("The downloaded update failed verification. Try again.");
                return;
            }
            throw new InvalidOperationException("The update link redirects too many times.");
        }
        catch { try { File.Delete(path); } catch { } throw; }
    }
    /// <summary>
    /// Rejects a non-positive process id, a path that is not fully qualified, and quotes or line
    /// breaks. For pid 1234 and C:\App the result is "/S /UPDATE /WAITPID=1234 /D=C:\App".
    /// </summary>
    public static string InstallerArguments(int parentPid, string directory)
    {
        if (parentPid <= 0 || !Path.IsPathFullyQualified(directory) || directory.Contains('"') || directory.Contains('\r') || directory.Contains('\n')) throw new InvalidOperationException("This installation location cannot be updated.");
        return $"/S /UPDATE /WAITPID={parentPid} /D={directory}";
    }
}
