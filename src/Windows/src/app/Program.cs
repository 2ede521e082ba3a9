using System;
using System.Windows.Forms;

namespace AlvoMex.Windows;

static class Program
{
    /// <summary>
    /// The market lives at one place, and this app is only ever a window onto
    /// it. The address is overridable (a machine on your own LAN, a staging
    /// site) without rebuilding.
    /// </summary>
    const string DefaultAppUrl = "https://alvomex.example/app";

    /// <summary>
    /// One window at a time: two of them would be the same live machine
    /// drawn twice, polling the same account, and nothing would say which
    /// one was current. Opening it again only tells the user it is open.
    /// </summary>
    const string SingleInstanceMutex = @"Local\AlvoMex.Windows.SingleInstance";

    /// <summary>Shown in the About box and in the update check.</summary>
    internal static string Version =>
        (Application.ProductVersion ?? "0.0.0").Split('+')[0];

    /// <summary>
    /// WinForms and WebView2 need a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // The using keeps the mutex held until Application.Run returns. Local\ scopes it to the
        // logon session, so another signed-in user can run their own copy.
        using var instance = new System.Threading.Mutex(true, SingleInstanceMutex, out bool first);
        if (!first)
        {
            MessageBox.Show("AlvoMex is already open. Use its own window, or close it and start again.",
                "AlvoMex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm(ResolveStartUrl(args)));
    }

    static string ResolveStartUrl(string[] args)
    {
        // A command-line --url beats the environment, which beats the default.
        for (int i = 0; i < args.Length - 1; i++)
        {
            // The loop stops one short of the end so a flag always has a value after it. A value
            // that is not an absolute URI is skipped and scanning goes on, so the first valid pair
            // wins.
            if ((args[i] == "--url" || args[i] == "-u") &&
                Uri.TryCreate(args[i + 1], UriKind.Absolute, out _))
            {
                return args[i + 1];
            }
        }

        string? env = Environment.GetEnvironmentVariable("ALVOMEX_APP_URL");
        // Only blank values fall through; anything else is used unchecked, and MainForm reports a
        // malformed one.
        if (!string.IsNullOrWhiteSpace(env)) return env;

        return DefaultAppUrl;
    }
}
