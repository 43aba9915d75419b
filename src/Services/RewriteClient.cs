using System.Text;
using System.Text.Json;
using AldaLio.Core;

namespace AldaLio.Services;

/// <summary>Runs a rewrite through the action's provider, tests provider keys and sends trouble reports.</summary>
public static class RewriteClient
{
    internal static HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>A pasted key without white space, zero-width characters or wrapping quotes; "" when nothing is left.</summary>
    public static string SanitizeKey(string text)
    {
        var kept = new string(text.Where(c => !char.IsWhiteSpace(c) && c is not ('\u200B' or '\u200C' or '\u200D' or '\u2060' or '\uFEFF')).ToArray());
        return kept.Trim('"', '\'', '“', '”', '‘', '’', '`');
    }

    /// <summary>
    /// Sends the recipe's keyCheck request. Null when the provider accepts the key, else a short
    /// message. Only the OpenAI-compatible provider takes baseUrl; the others follow
    /// ProviderConfiguration.Rewrite's base-URL rule.
    /// </summary>
    public static async Task<string?> ValidateKeyAsync(ProviderKind kind, string key, string? baseUrl)
    {
        if (key.Length == 0) return "Paste your API key first.";
        var spec = ProviderConfiguration.Current()["providers"]![kind.Id()]!.AsObject();
        var root = baseUrl ?? Store.BaseUrl(kind);
        if (root == kind.DefaultBaseUrl()) root = spec["baseUrl"]!.GetValue<string>();
        if (!Uri.TryCreate(root.Trim(), UriKind.Absolute, out var rootUri) || rootUri.Scheme is not ("https" or "http"))
            return "Enter the provider's base URL, such as https://…/v1.";
        try
        {
            var vars = new Dictionary<string, string> { ["key"] = key };
            var check = spec["keyCheck"]!.AsObject();
            var path = ProviderRecipe.Render(check["path"], vars)!.GetValue<string>();
            using var request = new HttpRequestMessage(new HttpMethod(check["method"]!.GetValue<string>()), rootUri.ToString().TrimEnd('/') + path);
            foreach (var header in ProviderRecipe.Render(spec["headers"], vars)!.AsObject())
                request.Headers.TryAddWithoutValidation(header.Key, header.Value!.GetValue<string>());
            using var response = await Http.SendAsync(request);
            var status = (int)response.StatusCode;
            if (response.IsSuccessStatusCode) return null;
            return status is 401 or 403
                ? $"{kind.DisplayName()} didn't accept this key."
                : $"{kind.DisplayName()} answered HTTP {status}. Try again later.";
        }
        catch (RewriteException e) { return e.Message; }
        catch { return $"Couldn't reach {kind.DisplayName()}. Check your connection and the base URL."; }
    }

    /// <summary>The built-in AI, or the user's own key with the action's model or the provider's default.</summary>
    public static async Task<string> RewriteAsync(RewriteAction action, string text)
    {
        var kind = action.Provider;
        if (kind == ProviderKind.AldaLio) return await CloudAccount.RewriteAsync(action.Prompt, text, action.Id);
        var key = Store.GetApiKey(kind);
        if (key.Length == 0)
            throw new RewriteException($"Add your {kind.DisplayName()} key in Settings → AI keys, or switch this action to the built-in AI.", reportable: false);
        var model = string.IsNullOrWhiteSpace(action.Model) ? kind.DefaultModel() : action.Model;
        return await ProviderConfiguration.Rewrite(kind, model, key, action.Prompt, text, Http);
    }

    /// <summary>Posts the last error to the AldaLio API in the background; a failure is ignored.</summary>
    public static void SendReport()
    {
        var body = JsonSerializer.Serialize(new { error = Store.LastError, appVersion = Store.AppVersion, platform = "windows" });
        _ = Task.Run(async () =>
        {
            try
            {
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var _ = await Http.PostAsync(CloudAccount.ApiBase + "/api/report", content);
            }
            catch { }
        });
    }
}
