using System.Diagnostics;
using AldaLio.Core;

namespace AldaLio.Services;

public enum AppUpdateStage { Idle, Downloading, Complete, Error }

public sealed record AppUpdateState(AppUpdateStage Stage, string Message = "", double? Progress = null);

/// <summary>
/// Downloads the update that the remote card offers, checks it and starts its installer. Changed
/// is raised on every state change, from any thread.
/// </summary>
public sealed class AppUpdater
{
    public static AppUpdater Shared { get; } = new();

    private CancellationTokenSource? _cancellation;

    public event Action? Changed;
    public AppUpdateState State { get; private set; } = new(AppUpdateStage.Idle);
    public bool Busy => State.Stage == AppUpdateStage.Downloading;

    private void Set(AppUpdateState state)
    {
        State = state;
        Changed?.Invoke();
    }

    /// <summary>
    /// Downloads into a new temp file, starts the installer with the update arguments and calls
    /// exit, which shuts the app down so the installer can replace it.
    /// </summary>
    public async Task Update(AppUpdateCard card, Action exit)
    {
        if (Busy) return;
        var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        var path = Path.Combine(Path.GetTempPath(), $"AldaLio-{card.Version}-{Guid.NewGuid():N}.exe");
        Set(new(AppUpdateStage.Downloading, "Downloading the update…"));
        try
        {
            // Download follows redirects itself, so it can check every hop.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
            await AppUpdateDownload.Download(http, card, path, progress => Set(new(AppUpdateStage.Downloading, "Downloading the update…", progress)), cancellation.Token);
            var directory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            Process.Start(new ProcessStartInfo(path, AppUpdateDownload.InstallerArguments(Environment.ProcessId, directory)) { UseShellExecute = true });
            Set(new(AppUpdateStage.Complete, "Installing the update. AldaLio restarts when it's done."));
            exit();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            Set(new(AppUpdateStage.Idle));
        }
        catch (Exception e)
        {
            Set(new(AppUpdateStage.Error, e.Message));
        }
    }

    public void Cancel() => _cancellation?.Cancel();

    public void Dismiss() => Set(new(AppUpdateStage.Idle));
}
