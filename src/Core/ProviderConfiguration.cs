/*
 * Keeps the provider request recipes as one JSON snapshot. At startup it comes from a local cache
 * file when that file passes Valid, and otherwise from an embedded resource. It is replaced only
 * when a downloaded copy validates. RefreshInBackground starts at most one Refresh at a time,
 * throttled to once per 15 minutes unless forced. Refresh swaps the snapshot under Gate, writes
 * the cache and raises Changed. Rewrite reads the current snapshot, tries the selected model and
 * then the fallback models, and may run one Refresh to retry with a newer recipe.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AldaLio.Core;

internal static class ProviderConfiguration
{
    /// <summary>
    /// Guards Snapshot, FetchedAt and Pending so that a refresh swapping the snapshot and callers
    /// reading it see a consistent reference.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Used only for configuration downloads, while Rewrite sends through the client passed to it;
    /// the 4 second timeout ends in the catch in Refresh.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(4) };
    private static readonly string Cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AldaLio", "provider-config.json");
    /// <summary>
    /// Load reads Cache, so this field must stay declared after Cache, because static initializers
    /// run in textual order.
    /// </summary>
    private static JsonObject Snapshot = Load();
    /// <summary>
    /// MinValue lets the first unforced RefreshInBackground call pass the 15 minute check.
    /// </summary>
    private static DateTime FetchedAt = DateTime.MinValue;
    /// <summary>
    /// Holds the in-flight background Refresh so that overlapping calls do not start a second
    /// download.
    /// </summary>
    private static Task<bool>? Pending;
    public static event Action? Changed;

    private static JsonObject Load()
    {
        // A cache file that is missing, unparseable or rejected by Valid is skipped silently, and
        // the embedded copy below is used without validation.
        try { if (File.Exists(Cache)) { var cached = JsonNode.Parse(File.ReadAllText(Cache))!.AsObject(); if (Valid(cached)) return cached; } } catch { }
        using var stream = typeof(ProviderConfiguration).Assembly.GetManifestResourceStream("AldaLio.Assets.providers.json")!;
        using var reader = new StreamReader(stream);
        return JsonNode.Parse(reader.ReadToEnd())!.AsObject();
    }

    /// <summary>
    /// Any missing key or wrong type throws inside the try and becomes false, so callers get a
    /// plain yes or no for any JSON shape.
    /// </summary>
    public static bool Valid(JsonObject data)
    {
        try
        {
            // Needs schema version 1, a non-blank revision (Refresh compares it to detect a
            // change), and exactly as many provider entries as Providers.All has.
            if (data["schemaVersion"]?.GetValue<int>() != 1 || string.IsNullOrWhiteSpace(data["revision"]?.GetValue<string>()) || data["providers"] is not JsonObject providers || providers.Count != Providers.All.Count)
                return false;
            // The result is discarded; the call runs so that a throw from it lands in the catch
            // and rejects the document.
            _ = AppUpdateCard.Read(data, "windows");
            // A host must equal its provider's suffix or end with a dot plus it, so for x.ai the
            // host api.x.ai passes but notx.ai fails.
            var suffixes = new Dictionary<string, string> { ["gemini"] = "googleapis.com", ["groq"] = "groq.com", ["grok"] = "x.ai", ["openai"] = "openai.com" };
            foreach (var provider in Providers.All.Select(Providers.Id))
            {
                // An id missing from the object yields null, and AsObject on it throws, which the
                // catch turns into false.
                var spec = providers[provider]!.AsObject();
                var url = spec["baseUrl"]!.GetValue<string>();
                if (provider == "openai_compatible") { if (url != "") return false; }
                else
                {
                    // A relative or malformed URL throws here and is rejected.
                    var parsed = new Uri(url);
                    var suffix = suffixes[provider];
                    // Only https on the default port with no user info, query or fragment passes;
                    // a path inside baseUrl is still allowed.
                    if (parsed.Scheme != "https" || parsed.UserInfo != "" || parsed.Query != "" || parsed.Fragment != "" || !parsed.IsDefaultPort || (parsed.Host != suffix && !parsed.Host.EndsWith("." + suffix, StringComparison.Ordinal))) return false;
                }
                // Header values reach Rewrite's TryAddWithoutValidation, so values containing CR
                // or LF are refused here.
                if (spec["headers"]!.AsObject().Any(pair => pair.Value!.GetValue<string>().Any(c => c is '\r' or '\n'))) return false;
                foreach (var field in new[] { "models", "fallbackModels" })
                {
                    var values = spec[field]!.AsArray();
                    if (values.Count > 256 || values.Any(value => value is not JsonValue v || !v.TryGetValue<string>(out _))) return false;
                }
                if (!RequestValid(spec["keyCheck"]!.AsObject())) return false;
                var variants = spec["variants"]!.AsArray();
                // Bounds a downloaded recipe to 1 to 16 variants, each with 1 to 32 selectors
                // whose paths have at most 24 entries.
                if (variants.Count is < 1 or > 16) return false;
                foreach (var variant in variants)
                {
                    if (!RequestValid(variant!["request"]!.AsObject())) return false;
                    var selectors = variant["response"]!["selectors"]!.AsArray();
                    if (selectors.Count is < 1 or > 32 || selectors.Any(s => s!["path"]!.AsArray().Count > 24)) return false;
                }
            }
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Accepts only GET or POST and a path that begins with exactly one slash and contains no
    /// backslash, CR or LF; a missing field throws into the caller's catch.
    /// </summary>
    private static bool RequestValid(JsonObject request)
    {
        var method = request["method"]!.GetValue<string>();
        var path = request["path"]!.GetValue<string>();
        return method is "GET" or "POST" && path.StartsWith('/') && !path.StartsWith("//", StringComparison.Ordinal) && !path.Any(c => c is '\\' or '\r' or '\n');
    }

    public static JsonObject Current()
    {
        // Returns the reference as it is now; a later refresh assigns a new object instead of
        // changing this one.
        lock (Gate) return Snapshot;
    }

    // Unforced checks run at most once every 15 minutes.
    public static void RefreshInBackground(bool force = false)
    {
        // Both checks sit under the lock, so concurrent callers cannot each start a Refresh; even
        // a forced call waits until the pending one completes.
        lock (Gate)
            if (force || DateTime.UtcNow - FetchedAt > TimeSpan.FromMinutes(15))
                if (Pending == null || Pending.IsCompleted)
                    Pending = Refresh();
    }

    /// <summary>
    /// Returns true only when the revision after the attempt differs from the one read before it. A
    /// failed, oversized or invalid download keeps the snapshot.
    /// </summary>
    public static async Task<bool> Refresh()
    {
        var before = Current()["revision"]!.GetValue<string>();
        try
        {
            var text = await Client.GetStringAsync("https://api.rewriter.example/api/providers/config");
            // Replies longer than 64 × 1024 characters are dropped without parsing.
            if (text.Length <= 64 * 1024)
            {
                var node = JsonNode.Parse(text)!.AsObject();
                if (Valid(node))
                {
                    // The swap comes before the cache write, so if writing fails the new recipe is
                    // live but Changed is not raised.
                    lock (Gate) Snapshot = node;
                    Directory.CreateDirectory(Path.GetDirectoryName(Cache)!);
                    await File.WriteAllTextAsync(Cache, text);
                    Changed?.Invoke();
                }
            }
        }
        catch { /* the current recipes remain active */ }
        // Set even after a failure, so an unreachable server is not retried until the window
        // passes or a call forces it.
        lock (Gate) FetchedAt = DateTime.UtcNow;
        return before != Current()["revision"]!.GetValue<string>();
    }

    /// <summary>
    /// Returns the first non-empty text extracted from a successful reply. A 404 moves on to the
    /// next candidate, any other failure status throws, and one call refreshes the recipe at most
    /// once.
    /// </summary>
    public static async Task<string> Rewrite(ProviderKind provider, string selected, string key, string instruction, string text, HttpClient http)
    {
        // Do not make an interactive rewrite wait for a refresh check.
        RefreshInBackground();
        var refreshed = false;
        while (true)
        {
            // Re-read on every pass so that a restart after Refresh uses the new recipe.
            var spec = Current()["providers"]![Providers.Id(provider)]!.AsObject();
            // For Gemini, "models/x" becomes "x", so it deduplicates against a fallback "x";
            // Distinct keeps the first occurrence.
            var raw = provider == ProviderKind.Gemini ? selected.Replace("models/", "") : selected;
            var candidates = new[] { raw }.Concat(spec["fallbackModels"]!.AsArray().Select(v => v!.GetValue<string>())).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct();
            var restart = false;
            foreach (var candidate in candidates)
            {
                var variant = ProviderRecipe.Variant(spec, candidate);
                var request = variant["request"]!.AsObject();
                var vars = new Dictionary<string, string> { ["key"] = key, ["model"] = candidate, ["instruction"] = instruction, ["text"] = text };
                var baseUrl = Store.BaseUrl(provider);
                // The recipe's baseUrl is used only while the stored URL still equals the provider
                // default.
                if (baseUrl == Providers.DefaultBaseUrl(provider)) baseUrl = spec["baseUrl"]!.GetValue<string>();
                // Only the path gets the escaped model name; the headers and body receive the raw
                // one.
                var pathVars = new Dictionary<string, string>(vars) { ["model"] = Uri.EscapeDataString(candidate) };
                var path = ProviderRecipe.Render(request["path"]!, pathVars).GetValue<string>();
                using var message = new HttpRequestMessage(new HttpMethod(request["method"]!.GetValue<string>()), baseUrl.TrimEnd('/') + path);
                foreach (var header in ProviderRecipe.Render(spec["headers"], vars).AsObject())
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value!.GetValue<string>());
                if (request["body"] != null) message.Content = new StringContent(ProviderRecipe.Render(request["body"]!, vars).ToJsonString(), System.Text.Encoding.UTF8, "application/json");
                if (provider == ProviderKind.Gemini) GeminiRate.Record();
                using var response = await http.SendAsync(message);
                var json = await response.Content.ReadAsStringAsync();
                var status = (int)response.StatusCode;
                if (provider == ProviderKind.Gemini && response.Headers.TryGetValues("x-gemini-service-tier", out var tiers)) Store.SetGeminiTier(tiers.First());
                if (response.IsSuccessStatusCode)
                {
                    string result;
                    // An unparseable reply or a failed extraction counts as empty text.
                    try { result = ProviderRecipe.Extract(JsonNode.Parse(json), variant["response"]!.AsObject()); }
                    catch { result = ""; }
                    if (result.Length == 0)
                    {
                        if (!refreshed)
                        {
                            refreshed = true;
                            // refreshed stays set across restarts; a changed revision restarts
                            // from the first candidate, otherwise the empty-reply error is thrown.
                            if (await Refresh()) { restart = true; break; }
                        }
                        throw new RewriteException(provider == ProviderKind.Gemini && GeminiErrors.EmptyMessage(json) is { } why ? why : "The model returned no text.");
                    }
                    return result;
                }
                // These statuses may mean the recipe is stale, so they trigger the single refresh;
                // a 404 with no change continues to the next candidate.
                if (!refreshed && status is 400 or 401 or 403 or 404 or 422)
                {
                    refreshed = true;
                    if (await Refresh()) { restart = true; break; }
                }
                if (status != 404)
                {
                    if (provider == ProviderKind.Gemini && GeminiErrors.Classify(status, json) is GeminiOutcome.Fail gem)
                        throw new RewriteException(gem.Message);
                    throw new RewriteException($"{Providers.DisplayName(provider)} rejected the request (HTTP {status}). Check the key, model and quota.");
                }
            }
            // Reached when every candidate answered 404 and no refresh changed the revision.
            if (!restart) throw new RewriteException("Choose a text model available to this key.");
        }
    }
}
