using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Process = System.Diagnostics.Process;

namespace AldaLio.Core;

/// <summary>Google sign-in + plan/licensing against the AldaLio cloud API (device flow — the browser returns a code, the app gets its token).</summary>
public static class CloudAccount
{
    public static string Status { get; private set; } = "";
    public const string ApiBase = "https://rewrite-api.example";
    const string Platform = "windows";

    // Monitor the purchase redirect from the browser.
    // Same monitoring as sign-in: while a checkout is open, watch /me so the instant
    // the license becomes 'active' the PC turns Pro — without the buyer having to find
    // the app or press refresh.
    static CancellationTokenSource PurchaseMonitor;

    /// <summary>Open the store checkout in the browser, then watch for it to complete.</summary>
    public static void OpenCheckout()
    {
        // Monitoring starts before the browser opens, and only when signed in, since
        // BeginPurchaseMonitoring returns early otherwise.
        BeginPurchaseMonitoring();
        Process.Start(new System.Diagnostics.ProcessStartInfo(AppMeasurement.CheckoutUrl) { UseShellExecute = true });
    }

    /// <summary>Poll /me in the background for a fresh license, stopping on its own.
    /// Also run at sign-in so a license bought signed-out is picked up too.</summary>
    public static void BeginPurchaseMonitoring()
    {
        // Cancel the previous monitor before the sign-in check, so a call made while signed out
        // still stops a loop left over from an earlier account.
        PurchaseMonitor?.Cancel();
        if (!IsSignedIn) return;
        var token = Store.GetAppToken();  // monitor the account that's signed in now
        var cts = new CancellationTokenSource();
        PurchaseMonitor = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                // Each attempt also waits on RefreshAsync, so the real window is longer than the 3
                // minutes counted in delays alone.
                for (var attempt = 0; attempt < 90; attempt++)  // 90 * 2s = 3 min
                {
                    if (cts.IsCancellationRequested || Store.GetAppToken() != token) return;  // signed out/in meanwhile
                    await RefreshAsync();
                    // RefreshAsync swallows network errors, so a failed attempt just moves on to
                    // the next one; the loop ends early only once the license reads active.
                    if (LicenseActive) return;
                    // Passing the token makes a Cancel interrupt the wait, and the
                    // OperationCanceledException it throws is caught below.
                    await Task.Delay(2000, cts.Token);
                }
            }
            catch (OperationCanceledException) { }
        });
    }

    // ───────────────────────────── state ─────────────────────────────
    public static event Action Changed;
    static void NotifyChanged() => Changed?.Invoke();
    public static bool IsSignedIn => Store.IsSignedIn;
    public static string Email => Store.CloudEmail;
    public static string Plan => Store.CloudPlan;     // "free" | "pro"
    public static bool LicenseActive => Store.CloudLicenseActive;

    // ───────────────────────────── sign in / out ─────────────────────────────
    // The awaited task resolves with null on success or an error message.
    // onStatus is invoked on EVERY status change — including the terminal clear — so a
    // button wired to it returns to normal the moment sign-in ends, however it ends.
    public static bool SigningIn { get; private set; }
    public static bool CanContinueSignIn => SigningIn && Store.PendingSignInVerifyUrl.Length > 0;

    public static Task<string> SignInAsync(Action onStatus = null) => PerformSignInAsync(onStatus, openBrowser: true);

    public static async Task ResumeSignInAsync()
    {
        // A pending code alongside a stored token means the receipt was never confirmed, because
        // ClearPendingSignIn runs only once the receipt succeeds or the code is gone (410).
        if (IsSignedIn && Store.PendingSignInCode.Length > 0)
        {
            // Browser approval is separate from the receipt that consumes its one-time
            // approved state. Keep that receipt durable through temporary outages.
            await AcknowledgeSignInAsync(Store.PendingSignInCode, Store.CloudDeviceId, Store.GetAppToken());
            await SyncAccountAsync();
            return;
        }
        // A pending code without its verify URL cannot be continued, so it is dropped rather than
        // polled.
        if (!IsSignedIn && Store.PendingSignInCode.Length > 0 && Store.PendingSignInVerifyUrl.Length == 0)
            Store.ClearPendingSignIn();
        // Resume polling quietly, without reopening the browser, only while the stored code has
        // not expired.
        if (!IsSignedIn && !SigningIn && Store.PendingSignInCode.Length > 0
            && Store.PendingSignInExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            await PerformSignInAsync(null, openBrowser: false);
    }

    // ───────────────────────────── sign in (Google via the website relay) ─────────────────────────────
    // The API never holds Google credentials. It hands us a device code + verify URL (on
    // the website); Google sign-in happens there, which completes our device in the API.
    // We poll in the background until we get our own API token + email.
    static async Task<string> PerformSignInAsync(Action onStatus, bool openBrowser)
    {
        if (SigningIn)  // already in progress — if invoked from a button (the sign-in overlay Retry), reopen the browser; never fight the poll
            return openBrowser && CanContinueSignIn && !OpenBrowser(Store.PendingSignInVerifyUrl)
                ? "Couldn't open your browser. Set a default browser and try again."
                : null;
        SigningIn = true;
        SetStatus("Opening your browser…", onStatus);
        try
        {
            var code = Store.PendingSignInCode;
            var deadline = Store.PendingSignInExpiresAt;
            // The stored code is reused only when code, deadline and URL are all present and the
            // deadline lies ahead; otherwise a fresh device code is requested.
            if (code.Length == 0 || deadline <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() || Store.PendingSignInVerifyUrl.Length == 0)
            {
                Store.ClearPendingSignIn();
                var start = await RequestAsync<DeviceStart>("/api/device/start", HttpMethod.Post,
                                                            new { platform = Platform, deviceId = Store.CloudDeviceId }, authed: false);
                if (string.IsNullOrEmpty(start?.deviceCode) || string.IsNullOrEmpty(start.verifyUrl))
                    return "Couldn't start sign-in. Please try again.";
                code = start.deviceCode;
                // The server lifetime is clamped to 30..600 s, with 600 when missing: expiresIn
                // 900 gives now + 600000 ms, and expiresIn 10 gives now + 30000 ms.
                deadline = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                           + Math.Clamp(start.expiresIn ?? 600, 30, 600) * 1000L;
                // Persisted so ResumeSignInAsync can keep polling the same code after a restart.
                Store.SetPendingSignIn(code, deadline, start.verifyUrl);
            }
            if (openBrowser && !OpenBrowser(Store.PendingSignInVerifyUrl))   // waiting in overlay, not in a browser
                return "Couldn't open your browser. Set a default browser and try again.";
            SetStatus("Choose your account in the browser, then return to AldaLio…", onStatus);
            while (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < deadline)
            {
                DevicePoll poll = null;
                try
                {
                    // Per-poll timeout of 12 s, well under the 60 s default, so one stalled
                    // request cannot use up most of the sign-in window.
                    poll = await RequestAsync<DevicePoll>("/api/device/poll", HttpMethod.Post, new { deviceCode = code }, authed: false,
                                                          timeout: TimeSpan.FromSeconds(12));
                }
                catch (CloudException e) when (e.Status == 410) { break; }   // expired/unknown
                catch
                {
                    // Timeouts, network errors and non-410 HTTP errors are retried after a second
                    // until the deadline; a 410 leaves the loop instead.
                    await Task.Delay(1000);
                    continue;
                }
                // "completed" means the approval was already consumed, so this counts as success
                // only if this app already holds a token.
                if (poll?.status == "completed")
                {
                    Store.ClearPendingSignIn();
                    return IsSignedIn ? null : "This sign-in link has already finished. Start sign-in again.";
                }
                // An approval without a token is treated like pending and polled again.
                if (poll?.status == "approved" && !string.IsNullOrEmpty(poll.token))
                {
                    // Store the app token + email so sign-in isn't lost on a crash/network hiccup,
                    // then finish reliably (retry the complete call until it confirms) before syncing.
                    Store.SetAppToken(poll.token);
                    AppMeasurement.Registration();
                    if (!string.IsNullOrEmpty(poll.email)) Store.SetCloudEmail(poll.email);
                    // Cleared before the background finish so the UI unlocks right away; the
                    // finally block clears it again on every other path.
                    SigningIn = false;
                    SetStatus("", onStatus);
                    NotifyChanged();
                    // Not awaited: the caller returns as soon as the token is stored, while the
                    // receipt and first sync run on their own.
                    _ = FinishSignInAsync(code, Store.CloudDeviceId, poll.token);
                    return null;   // success — UI updates via Changed
                }
                await Task.Delay(1000);
            }
            // Reached both when the deadline passes and when a poll returns 410.
            Store.ClearPendingSignIn();
            SigningIn = false;
            SetStatus("", onStatus);
            return "This sign-in link expired. Please start sign-in again.";
        }
        catch
        {
            SigningIn = false;
            SetStatus("", onStatus);
            return "Couldn't complete sign-in. Check your connection and try again.";
        }
        finally
        {
            // Runs on every exit, including early returns, so SigningIn always ends false and
            // listeners get a final Changed.
            SigningIn = false;
            NotifyChanged();
        }
    }

    /// <summary>Make sure the dashboard's device-approved event is confirmed in the
    /// background, then start syncing the signed-in account.</summary>
    static async Task FinishSignInAsync(string code, string deviceId, string token)
    {
        await AcknowledgeSignInAsync(code, deviceId, token);
        if (Store.GetAppToken() != token) return;   // signed out/in meanwhile — don't sync a stale account
        await SyncAccountAsync();
        BeginPurchaseMonitoring();
    }

    static async Task AcknowledgeSignInAsync(string code, string deviceId, string token)
    {
        // Two tries, 500 ms apart. If both fail, the pending code stays stored and
        // ResumeSignInAsync retries the receipt on its next call.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var receipt = await RequestAsync<DeviceReceipt>("/api/device/complete", HttpMethod.Post,
                                                                new { deviceCode = code, deviceId }, authed: true,
                                                                authToken: token, timeout: TimeSpan.FromSeconds(12));
                // A 2xx reply without completed:true is turned into an error so it falls into the
                // retry path.
                if (receipt?.completed != true)
                    throw new CloudException("receipt_not_confirmed", 502);
                Store.ClearPendingSignIn();
                break;
            }
            catch (CloudException e) when (e.Status == 410)
            {
                // 410 means the code no longer exists, so there is nothing left to acknowledge.
                Store.ClearPendingSignIn();
                break;
            }
            catch
            {
                if (attempt == 0) await Task.Delay(500);
            }
        }
    }

    public static void SignOut()
    {
        // Stop the monitor before the token is cleared, so it cannot refresh a signed-out account.
        PurchaseMonitor?.Cancel();
        Store.ClearPendingSignIn();
        // Read before CloudSignOut, which clears the stored account.
        var token = Store.GetAppToken();
        // Release this device's slot in the background (don't block sign-out on the network).
        if (!string.IsNullOrEmpty(token))
            _ = ReleaseDeviceAsync(token);
        Store.CloudSignOut();
        Status = "";
        NotifyChanged();
    }

    /// <summary>Fire-and-forget: free this PC's slot on the server so it can sign in on another one.</summary>
    static async Task ReleaseDeviceAsync(string token)
    {
        // The token is passed in explicitly because the stored app token is cleared right after
        // this call is started.
        try { await RequestAsync<object>("/api/device/release", HttpMethod.Post, new { platform = Platform, deviceId = Store.CloudDeviceId }, authed: true, authToken: token); }
        catch { /* best-effort: a lingering slot is reclaimed automatically after the stale window */ }
    }

    static void SetStatus(string s, Action onStatus) { Status = s; onStatus?.Invoke(); NotifyChanged(); }

    static bool OpenBrowser(string url)
    {
        try { BrowserLauncher(url); return true; }
        catch { return false; }
    }

    // Seams so client behavior can be tested without controlling a real
    // system browser or depending on network timing.
    static Action<string> BrowserLauncher = url => Process.Start(new System.Diagnostics.ProcessStartInfo
    {
        FileName = url,
        UseShellExecute = true
    });
    /// <summary>
    /// Every request is also bounded by this 60 s client timeout, so a per-call timeout passed to
    /// RequestAsync can only shorten it.
    /// </summary>
    static HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    sealed class DeviceStart { public string deviceCode { get; set; } public string verifyUrl { get; set; } public int? expiresIn { get; set; } }
    sealed class DevicePoll { public string status { get; set; } public string token { get; set; } public string email { get; set; } }
    sealed class DeviceReceipt { public bool completed { get; set; } }
    sealed class DeviceRegistration { public bool? registered { get; set; } }

    /// <summary>
    /// Lets the lowercase wire classes bind to JSON fields whatever their casing.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    // ───────────────────────────── refresh (status + usage) ─────────────────────────────
    static readonly SemaphoreSlim AccountSync = new(1, 1);

    /// <summary>
    /// Serializes guest-token creation so concurrent rewrites don't each open a new session.
    /// </summary>
    static readonly SemaphoreSlim GuestSessionGate = new(1, 1);

    public static async Task RefreshAsync()
    {
        var token = Store.GetAppToken();
        if (token.Length == 0) return;  // signed out (or pointless until fresh registration stores the token)
        try
        {
            var me = await RequestAsync<MeResponse>("/api/me", HttpMethod.Get, null, authed: true, authToken: token);
            if (Store.GetAppToken() != token) return;  // signed out/in while awaiting
            if (me is null) return;
            if (!string.IsNullOrEmpty(me.email)) Store.SetCloudEmail(me.email);
            // A missing plan is stored as "free".
            Store.SetCloudPlan(me.plan ?? "free");
            if (me.license?.status == "active")
            {
                // Pro requires an active device slot. POST refreshes lastSeen;
                // a conflict means the server has revoked/replaced this one.
                try
                {
                    var registration = await RequestAsync<DeviceRegistration>(
                        "/api/device/register", HttpMethod.Post,
                        new { platform = Platform, deviceId = Store.CloudDeviceId }, authed: true, authToken: token);
                    if (Store.GetAppToken() != token) return;
                    // Only an explicit registered:true turns Pro on; null or a missing field turns
                    // it off.
                    Store.SetCloudLicenseActive(registration?.registered == true);
                }
                catch (CloudException conflict) when (conflict.Code == "device_limit")
                {
                    // Other register failures skip this handler and leave the stored license flag
                    // unchanged; a 401 still signs out below.
                    Store.SetCloudLicenseActive(false);
                }
            }
            else Store.SetCloudLicenseActive(false);
            if (me.builtin != null)
            {
                Store.SetCloudFreeUsed(me.builtin.freeUsed);
                // A freeLimit of 0 or less is treated as missing, falling back to 1000.
                Store.SetCloudFreeLimit(me.builtin.freeLimit > 0 ? me.builtin.freeLimit : 1000);
            }
            NotifyChanged();
        }
        catch (CloudException e) when (e.Status == 401 && Store.GetAppToken() == token)
        {
            SignOut();  // the server says this session is dead (expired >90d, purged, or a replaced device login)
        }
        catch { /* network error: keep whatever we already know */ }
    }

    /// <summary>One-shot account syncs. SignIn covers actions changed while signed out.</summary>
    public static async Task SyncAccountAsync()
    {
        // Zero-timeout wait: a concurrent caller skips the sync instead of queuing behind it.
        if (!await AccountSync.WaitAsync(0)) return;  // a first sync is processing
        try
        {
            var token = Store.GetAppToken();
            if (token.Length == 0) return;  // another device signed us out meanwhile
            await RefreshAsync();
            // Each await is followed by an identity check so a later step never runs for an
            // account that has since changed.
            if (Store.GetAppToken() != token) return;
            // Activation is best-effort BUT retried on later syncs: a dropped
            // network/transient at sign-in used to strand a registered code
            // forever on a plan:"free" account after its single attempt.
            if (Store.CloudPlan == "free" && Store.LegacyActivatedCode is { } saved)
                await ActivateAsync(saved);
            if (Store.GetAppToken() != token) return;
            await SyncOnSignInAsync();
        }
        finally { AccountSync.Release(); }
    }

    // ───────────────────────────── activate (License Gem code) ─────────────────────────────
    public static async Task<string> ActivateAsync(string code)
    {
        var token = Store.GetAppToken();
        if (token.Length == 0) return "Please sign in with Google first.";
        // A null code is treated as empty.
        var trimmed = (code ?? "").Trim();
        if (trimmed.Length == 0) return "Enter your activation code.";
        try
        {
            var resp = await RequestAsync<ActivateResponse>("/api/activate", HttpMethod.Post,
                                                            new { code = trimmed, platform = Platform, deviceId = Store.CloudDeviceId }, authed: true,
                                                            authToken: token);
            if (Store.GetAppToken() != token) return "Your account changed. Please try activation again.";
            if (resp is { activated: true })
            {
                // The plan defaults to "pro" when the reply omits it.
                Store.SetCloudPlan(resp.plan ?? "pro");
                Store.SetCloudLicenseActive(true);   // /activate already registered this device
                // The refresh may overwrite the flag just set, using the server's
                // device-registration answer.
                await RefreshAsync();
                NotifyChanged();
                return null;   // success
            }
            return "Activation failed. Please try again.";
        }
        catch (CloudException e)
        {
            var msg = e.Code switch
            {
                "invalid_code"     => "That code isn't valid. Double-check it.",
                "code_in_use"      => "That code is already linked to another account.",
                "device_limit"     => "This platform's device slot is taken. Sign out the old PC first.",
                "sign_in_required" => "Please sign in with Google again.",
                _                  => "Activation failed. Please try again.",
            };
            return msg;
        }
        catch
        {
            return "Network error. Please try again.";
        }
    }

    // ───────────────────────────── model key / built-in AI ─────────────────────────────
    sealed class MeResponse { public string email { get; set; } public string plan { get; set; } public LicenseInfo license { get; set; } public BuiltinInfo builtin { get; set; } }
    sealed class LicenseInfo { public string status { get; set; } }
    sealed class BuiltinInfo { public bool pro { get; set; } public int freeUsed { get; set; } public int freeLimit { get; set; } }
    sealed class ActivateResponse { public bool? activated { get; set; } public string plan { get; set; } }
    sealed class GuestSessionResponse { public string token { get; set; } = ""; public int freeRemaining { get; set; } public int freeLimit { get; set; } }
    sealed class RewriteResponse { public string text { get; set; } public int promptsRev { get; set; } public string plan { get; set; } public int? freeRemaining { get; set; } public int? freeLimit { get; set; } }

    static async Task<string> GuestSession(bool force = false)
    {
        await GuestSessionGate.WaitAsync();
        try
        {
            // One guest token only: concurrent rewrites share it; after a server
            // challenge, one caller refreshes and all continue with the new token.
            if (!force && Store.GetGuestToken().Length > 0) return Store.GetGuestToken();
            var resp = await RequestAsync<GuestSessionResponse>(
                "/api/session/guest", HttpMethod.Post,
                new { platform = Platform, deviceId = Store.CloudDeviceId }, authed: false);
            if (resp == null || resp.token.Length == 0)
                throw new RewriteException("Couldn't start the free trial. Please try again.", reportable: true);
            Store.SetGuestToken(resp.token);
            // Uses a fixed limit of 50: freeRemaining 47 gives 3 used.
            Store.SetGuestFreeUsed(50 - resp.freeRemaining);
            return resp.token;
        }
        finally { GuestSessionGate.Release(); }
    }

    public static async Task<string> RewriteAsync(string instruction, string text, string actionId = null)
    {
        // Capture the identity once: the token also decides which bearer to use,
        // and a sign-in/out mid-flight must not produce a hybrid request.
        var token = Store.GetAppToken();
        var guest = token.Length == 0;   // SIGNED-OUT USERS: 50 free rewrites, identified by a device token
        // Checked locally first, so an exhausted guest fails without a network call.
        if (guest && Store.GuestFreeUsed >= 50)
            throw new RewriteException("You've used your 50 free rewrites. Sign in to continue with 1,000 account rewrites.", reportable: false);
        try
        {
            // Guest mode uses its device access token instead of the Google app token.
            string bearer = guest ? await GuestSession() : token;
            var payload = new
            {
                deviceId = Store.CloudDeviceId,
                text = text,
                instruction = instruction,
                actionId = actionId ?? "",
            };
            RewriteResponse resp;
            try
            {
                resp = await RequestAsync<RewriteResponse>(
                    "/api/rewrite", HttpMethod.Post, payload, authed: true, authToken: bearer);
            }
            catch (CloudException stale) when (guest && stale.Status == 401)
            {
                // The server purged/rotated this device: trade for a fresh one ONCE
                // and retry, instead of telling the user to restart the app.
                bearer = await GuestSession(force: true);
                resp = await RequestAsync<RewriteResponse>(
                    "/api/rewrite", HttpMethod.Post, payload, authed: true, authToken: bearer);
            }
            if (Store.GetAppToken() != token)  // account changed mid-request: don't attribute usage/text
                throw new RewriteException("Your account changed during the rewrite. Please try again.", reportable: false);
            if (!guest && resp?.plan != null) Store.SetCloudPlan(resp.plan);
            if (resp?.freeRemaining != null)  // usage rides on the rewrite response
            {
                // With no freeLimit, the limit is 50 for guests and 1000 for accounts: a guest
                // with 45 remaining has 5 used, and an account with 990 remaining has 10.
                var trialLimit = resp.freeLimit ?? (guest ? 50 : 1000);
                if (guest)
                {
                    // Derive used client-side: no API call = no cost = accurate local count.
                    Store.SetGuestFreeUsed(trialLimit - resp.freeRemaining.Value);
                }
                else
                {
                    Store.SetCloudFreeLimit(trialLimit);
                    // Clamped so a remaining count above the limit records 0 used, never a
                    // negative.
                    Store.SetCloudFreeUsed(Math.Max(0, trialLimit - resp.freeRemaining.Value));
                }
            }
            NotifyChanged();
            // Pulls only when the server revision is newer than the local one; not awaited, so the
            // rewrite returns without waiting for the sync.
            if (!guest && resp != null && resp.promptsRev > Store.GetPromptsRev()) _ = PullPromptsAsync();
            var outText = (resp?.text ?? "").Trim();
            if (outText.Length == 0)
                throw new RewriteException("The built-in AI returned nothing. Please try again.", reportable: true);
            return outText;
        }
        catch (CloudException e)
        {
            // Only a 401 for the account still signed in clears sign-in; a guest 401 that survives
            // the one retry just surfaces as an error.
            if (!guest && e.Status == 401 && Store.GetAppToken() == token) { Store.CloudSignOut(); NotifyChanged(); }
            // Still over cap despite our local count (clock/state drift): show the
            // honest upsell rather than implying a network problem.
            if (e.Code == "guest_cap_reached") Store.SetGuestFreeUsed(50);
            var msg = e.Code switch
            {
                "sign_in_required" => "Your session expired. Sign in again in Account.",
                "guest_cap_reached" => "You've used your 50 free rewrites. Sign in to continue with 1,000 account rewrites.",
                "free_cap_reached" or "not_activated" => "You've used all your free rewrites. Go Pro in Account to remove the trial limits.",
                "device_not_registered" => "This PC's Pro slot isn't active. Open Account and retry the device slot.",
                "text_too_long" => "Free trial text is limited to 1,000 characters. Go Pro or use your own provider key for longer text.",
                "instructions_too_long" => "Keep the action's instructions under 4,000 characters.",
                "rate_limited" => "The built-in AI reached its fair-use limit. Try again shortly.",
                _ => "The built-in AI is unavailable right now. Please try again.",
            };
            // Listed codes need user action or time, so they are not reported; any unknown code
            // stays reportable.
            var reportable = e.Code is not ("sign_in_required" or "free_cap_reached" or "guest_cap_reached"
                or "not_activated" or "text_too_long" or "device_not_registered" or "instructions_too_long" or "rate_limited");
            throw new RewriteException(msg, reportable);
        }
        catch (RewriteException) { throw; }
        catch
        {
            // The RewriteExceptions raised above are rethrown unchanged by the previous catch;
            // only other failures become this network message.
            throw new RewriteException("Network error reaching the built-in AI. Please try again.", reportable: true);
        }
    }

    // ───────────────────────────── actions sync (revision-checked) ─────────────────────────────
    sealed class PromptsGetResponse { public List<WireAction> actions { get; set; } public int rev { get; set; } }
    sealed class PromptsPutResponse { public int rev { get; set; } }
    sealed class WireAction
    {
        public string id { get; set; }
        public string name { get; set; }
        public string prompt { get; set; }
        public string providerId { get; set; }
        public string model { get; set; }
        public bool? enabled { get; set; }
        public string trigger { get; set; }
    }

    public static async Task<bool> PullPromptsAsync()
    {
        var token = Store.GetAppToken();
        if (token.Length == 0) return false;
        try
        {
            var resp = await RequestAsync<PromptsGetResponse>("/api/prompts", HttpMethod.Get, null, authed: true, authToken: token);
            if (Store.GetAppToken() != token) return false;  // signed out/in while awaiting
            if (resp == null) return false;
            // Equal or older revisions are ignored, so a repeat pull changes nothing.
            if (resp.rev <= Store.GetPromptsRev()) return false;  // no change

            // An empty server list clears every local action.
            if (resp.actions == null || resp.actions.Count == 0)
            {
                Store.ReplaceActions(new List<RewriteAction>());
                Store.SetPromptsRev(resp.rev);
                NotifyChanged();
                return true;
            }

            var existing = new Dictionary<string, RewriteAction>();
            // If two local actions share an Id, the later one wins.
            foreach (var act in Store.Actions) existing[act.Id] = act;
            // Rescue shortcuts belonging to older (pre-sign-in) actions that the
            // cloud didn't return: if exactly one remote action has the same name,
            // transfer the shortcut binding so the hotkey still works. (Names are NOT
            // unique — duplicates are skipped rather than guessed.)
            var remoteIds = resp.actions.Select(a => a.id).ToHashSet();
            var orphansByName = Store.Actions.Where(a => !remoteIds.Contains(a.Id)).GroupBy(a => a.Name)
                                    .ToDictionary(g => g.Key, g => g.ToList());
            // Actions without a name are counted under "".
            var remoteNameCount = resp.actions.GroupBy(a => a.name ?? "").ToDictionary(g => g.Key, g => g.Count());
            var next = new List<RewriteAction>();
            foreach (var w in resp.actions)
            {
                // An action without an id gets a new GUID on each pull.
                var nid = !string.IsNullOrEmpty(w.id) ? w.id : Guid.NewGuid().ToString();
                existing.TryGetValue(nid, out var local);
                // A renamed match needs exactly one local orphan and exactly one remote action
                // with that name: two remote "Fix" actions block the rescue.
                if (local == null && orphansByName.TryGetValue(w.name ?? "", out var orphans) && orphans.Count == 1
                    && remoteNameCount[w.name ?? ""] == 1)
                    local = orphans[0];
                // Hotkey fields are not on the wire, so they come only from the matched local
                // action or default to none.
                next.Add(new RewriteAction
                {
                    Id = nid,
                    Name = w.name ?? "Action",
                    Prompt = w.prompt ?? "",
                    ProviderId = string.IsNullOrEmpty(w.providerId) ? "aldalio" : w.providerId,
                    Model = w.model ?? "",
                    Enabled = w.enabled ?? local?.Enabled ?? true,
                    Trigger = w.trigger ?? local?.Trigger ?? "",
                    KeyCode = local?.KeyCode ?? 0,
                    Modifiers = local?.Modifiers ?? 0,
                    HotkeyDisplay = local?.HotkeyDisplay ?? "",
                });
            }
            // Local actions the server did not return, and that were not matched by name, are
            // dropped here.
            Store.ReplaceActions(next);
            Store.SetPromptsRev(resp.rev);
            NotifyChanged();
            return true;
        }
        catch { return false; }
    }

    public static async Task PushPromptsAsync()
    {
        if (!Store.IsSignedIn) return;
        // Snapshot taken before any network call, so the retry sends exactly the same set.
        var pendingActions = Store.Actions.ToList();
        var pending = pendingActions.Select(ToWireAction).ToList();
        try
        {
            await SendPromptsAsync(pending);
        }
        catch (CloudException ex) when (ex.Status == 409)
        {
            // Conflict: server has a newer revision. Pull first, then retry.
            await PullPromptsAsync();
            try
            {
                await SendPromptsAsync(pending);
            }
            catch { }
            // The pull may have replaced the local list; this puts back the set that was just
            // pushed, so local and cloud agree, or, if the push failed, so a later push still
            // carries the local actions.
            Store.ReplaceActions(pendingActions);
            NotifyChanged();
        }
        catch { }
    }

    /// <summary>Maps a local action to the form the cloud stores.</summary>
    static WireAction ToWireAction(RewriteAction a) => new()
    {
        id = a.Id,
        name = a.Name,
        prompt = a.Prompt,
        providerId = a.ProviderId,
        model = a.Model,
        enabled = a.Enabled,
        trigger = a.Trigger,
    };

    static async Task SendPromptsAsync(List<WireAction> actions)
    {
        var resp = await RequestAsync<PromptsPutResponse>(
            "/api/prompts", HttpMethod.Put,
            new { actions = actions, rev = Store.GetPromptsRev() }, authed: true);
        // A 2xx reply with an empty body leaves the stored revision unchanged.
        if (resp != null) Store.SetPromptsRev(resp.rev);
    }

    /// <summary>Sync actions on sign **in** (or after activation). Does not trigger any rewrites or model load.</summary>
    public static async Task SyncOnSignInAsync()
    {
        if (!Store.IsSignedIn) return;
        await PullPromptsAsync();
    }

    // ───────────────────────────── shared request helper ─────────────────────────────
    sealed class ErrorBody { public string error { get; set; } }

    static async Task<T> RequestAsync<T>(string path, HttpMethod method, object body, bool authed,
                                         string authToken = null, TimeSpan? timeout = null)
    {
        using var req = new HttpRequestMessage(method, ApiBase + path);
        if (authed)
        {
            var token = authToken ?? Store.GetAppToken();
            // An empty token sends no Authorization header at all.
            if (!string.IsNullOrEmpty(token)) req.Headers.Add("Authorization", "Bearer " + token);
        }
        if (body != null)
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        // Defaults to the client's 60 s; a 12 s timeout cancels that request after 12 s.
        using var cancellation = new CancellationTokenSource(timeout ?? Http.Timeout);
        using var resp = await Http.SendAsync(req, cancellation.Token);
        // The body is read before the status check so an error body can be parsed for its code.
        var text = await resp.Content.ReadAsStringAsync();
        if ((int)resp.StatusCode is >= 200 and < 300)
            return text.Length == 0 ? default : JsonSerializer.Deserialize<T>(text, JsonOpts);
        string code = null;
        // An error body that is not JSON is ignored, and the code falls back to the status, such
        // as "http_503".
        try { code = JsonSerializer.Deserialize<ErrorBody>(text, JsonOpts)?.error; } catch { }
        throw new CloudException(code ?? "http_" + (int)resp.StatusCode, (int)resp.StatusCode);
    }
}
