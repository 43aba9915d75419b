using AldaLio.Core;
using AldaLio.Interop;

namespace AldaLio.Services;

/// <summary>
/// Runs one rewrite at a time, off the UI thread: takes the focused field's selection, rewrites
/// it through the action's provider and puts the result in its place. The callbacks may be raised
/// from any thread.
/// </summary>
public sealed class RewriteCoordinator
{
    private int _busy;

    public Action? LoaderShow { get; set; }
    public Action? LoaderHide { get; set; }
    public Action? LimitReached { get; set; }
    public Action<string>? ErrorReported { get; set; }

    /// <summary>A shortcut pressed while a rewrite is running is ignored.</summary>
    public void Run(RewriteAction action)
    {
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
        if (action.Provider == ProviderKind.AldaLio && Store.IsSignedIn && !Store.CloudLicenseActive
            && Store.CloudFreeUsed >= Store.CloudFreeLimit)
        {
            _busy = 0;
            LimitReached?.Invoke();
            return;
        }
        _ = Task.Run(async () =>
        {
            string? userClipboard = null;
            try
            {
                var text = FocusedText.ReadSelection(out userClipboard);
                if (string.IsNullOrWhiteSpace(text))
                    throw new RewriteException("There is no text to rewrite here. Select some text and try again.", reportable: false);
                LoaderShow?.Invoke();
                string result;
                try { result = await RewriteClient.RewriteAsync(action, text); }
                finally { LoaderHide?.Invoke(); }
                FocusedText.ReplaceSelection(result, userClipboard);
            }
            catch (RewriteException e)
            {
                Fail(e.Message, e.Reportable, userClipboard);
            }
            catch (Exception e)
            {
                Fail("The rewrite didn't go through. Please try again. (" + e.Message + ")", true, userClipboard);
            }
            finally { _busy = 0; }
        });
    }

    private void Fail(string message, bool reportable, string? userClipboard)
    {
        FocusedText.RestoreClipboard(userClipboard);
        ErrorReported?.Invoke(message);
        if (!reportable) return;
        Store.LastError = message;
        Store.SetRewriteTrouble(true);
    }
}
