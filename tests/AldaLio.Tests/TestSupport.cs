using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using AldaLio.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(AldaLio.Tests.TestApp))]

namespace AldaLio.Tests;

public class TestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>One request as the fake server saw it.</summary>
public sealed record Seen(HttpMethod Method, Uri Uri, string Body, HttpRequestMessage Request);

/// <summary>An in-process server: every request is recorded and answered by the test's function.</summary>
public sealed class FakeServer(Func<Seen, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<Seen> Requests { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var seen = new Seen(request.Method, request.RequestUri!, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken), request);
        lock (Requests) Requests.Add(seen);
        return answer(seen);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

public static class TestHome
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "aldalio-tests-" + Environment.ProcessId);
    public static string AppFolder => Path.Combine(Root, "AldaLio");

    /// <summary>
    /// Settings land in a folder of the test run's own, and any request that no test handler
    /// answers goes to a closed loopback port instead of the network.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("HTTPS_PROXY", "http://127.0.0.1:9");
        Environment.SetEnvironmentVariable("HTTP_PROXY", "http://127.0.0.1:9");
    }

    /// <summary>A first start: no settings file, signed out, no actions.</summary>
    public static void Reset()
    {
        if (Directory.Exists(AppFolder)) Directory.Delete(AppFolder, true);
        Store.Load();
    }

    public static void SetStatic(Type type, string field, object value) =>
        type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, value);

    public static FakeServer Cloud(Func<Seen, HttpResponseMessage> answer)
    {
        var server = new FakeServer(answer);
        SetStatic(typeof(CloudAccount), "Http", new HttpClient(server));
        return server;
    }

    public static async Task Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}
