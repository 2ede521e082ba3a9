// Stand-in for Microsoft.Web.WebView2.Core, for machines without the Edge WebView2 runtime:
// only what AlvoMex's MainForm calls. There is no browser process and no runtime to miss,
// so ProcessFailed is never raised and WebView2RuntimeNotFoundException never thrown.
using System;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    /// <summary>
    /// This stub ignores userDataFolder and completes at once with a new environment; the library
    /// starts from the installed WebView2 runtime and can fail with
    /// WebView2RuntimeNotFoundException.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? userDataFolder = null) =>
        Task.FromResult(new CoreWebView2Environment());
}

public sealed class CoreWebView2
{
    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
#pragma warning disable CS0067
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
#pragma warning restore CS0067

    internal bool OnNavigationStarting(string uri)
    {
        var e = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, e);
        return !e.Cancel;
    }

    internal void OnNewWindowRequested(string uri) =>
        NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri));
}

public sealed class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Handled { get; set; }
}

public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
}

/// <summary>
/// This stub has only two of the kinds that the library defines.
/// </summary>
public enum CoreWebView2ProcessFailedKind
{
    BrowserProcessExited,
    RenderProcessExited,
}

public sealed class WebView2RuntimeNotFoundException : Exception
{
}
