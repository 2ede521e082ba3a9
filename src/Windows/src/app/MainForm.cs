using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AlvoMex.Windows;

/// <summary>
/// The whole app: one window holding the site in a WebView2.
///
/// There are no native screens here: the market list, the portfolio and
/// every drill-down are ordinary pages of the site. What this
/// class adds on top is what a native window is for: its own taskbar
/// entry and alt-tab, a menu, and the corner where a newly built version
/// asks to be downloaded, instead of an alert buried in a web page.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Subdomains of this host count as the site too; see IsOurs.
    /// </summary>
    const string SiteHost = "alvomex.example";

    readonly string startUrl;
    readonly WebView2 web = new();
    readonly Panel updateBar = new();
    readonly Label updateText = new();
    readonly Button updateButton = new();
    /// <summary>
    /// Null until a check finds a newer build, and the Download button does nothing while it is
    /// null. Later does not clear it.
    /// </summary>
    WindowsRelease? pendingRelease;

    public MainForm(string startUrl)
    {
        this.startUrl = startUrl;
        Text = "AlvoMex";
        MinimumSize = new Size(880, 620);
        Size = new Size(1280, 860);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = TryLoadIcon();

        BuildUpdateBar();

        web.Dock = DockStyle.Fill;
        Controls.Add(web);
        // Added after the WebView2 so it sits above it and stays visible.
        Controls.Add(updateBar);
        // Added last, so the menu docks outermost: menu on top, then the update bar, then the page
        // filling the rest.
        BuildMenu();

        // StartAsync catches its own failures, so nothing escapes this async handler.
        Load += async (_, _) => await StartAsync();
    }

    async System.Threading.Tasks.Task StartAsync()
    {
        try
        {
            // Keep the web profile (session cookies, cache) out of the user's
            // Documents folder: that is what an installed app should do.
            string userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AlvoMex", "WebView2");
            Directory.CreateDirectory(userData);

            var environment = await CoreWebView2Environment
                .CreateAsync(userDataFolder: userData)
                .ConfigureAwait(true);

            await web.EnsureCoreWebView2Async(environment).ConfigureAwait(true);

            CoreWebView2 core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;  // the app is not a debugging surface
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            // Hooked before Source is set, so the very first navigation passes through the same
            // host check.
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += OnNewWindowRequested;
            core.ProcessFailed += OnProcessFailed;

            // An ALVOMEX_APP_URL that is not an absolute URI throws here and ends in the generic
            // error box below.
            web.Source = new Uri(startUrl);

            // Best effort, in the background: a network failure here must
            // never stop the market from opening.
            _ = RunUpdateCheckAsync();
        }
        catch (WebView2RuntimeNotFoundException)
        {
            ShowRuntimeMissing();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "AlvoMex could not open its window.\n\n" + ex.Message,
                "AlvoMex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Pages of the site, and the login flow at the same host, load in the
    /// window. Anything else belongs in the real browser, not in an app that
    /// is supposed to be just the market.
    /// </summary>
    bool IsOurs(Uri uri)
    {
        // Only http and https can be ours; about:, data: and file: addresses are cancelled, and
        // OpenExternal drops them as well.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The leading dot keeps a host that merely ends in the same letters, such as
        // xalvomex.example, from matching. Failing that, only the start URL's exact host and port
        // count.
        if (uri.Host.Equals(SiteHost, StringComparison.OrdinalIgnoreCase) ||
            uri.Host.EndsWith("." + SiteHost, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A ALVOMEX_APP_URL override (staging, a LAN server) is the site too.
        return Uri.TryCreate(startUrl, UriKind.Absolute, out var app) &&
               string.Equals(uri.Authority, app.Authority, StringComparison.OrdinalIgnoreCase);
    }

    void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // An address that does not parse is cancelled and then also rejected by OpenExternal, so
        // nothing happens at all.
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && IsOurs(uri))
            return;

        // The window stays on its current page while the link opens in the default browser.
        e.Cancel = true;
        OpenExternal(e.Uri);
    }

    void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Every new-window request goes to the browser, even one for a page of the site, because
        // IsOurs is not consulted here and no second WebView2 window is ever created.
        e.Handled = true;
        OpenExternal(e.Uri);
    }

    void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        // A crashed renderer leaves a dead white page with no way back but a
        // restart, so offer the restart instead of nothing.
        switch (e.ProcessFailedKind)
        {
            // Other process kinds get no dialog.
            case CoreWebView2ProcessFailedKind.BrowserProcessExited:
            case CoreWebView2ProcessFailedKind.RenderProcessExited:
                // Deferred so the modal box is not shown from inside the WebView2 event callback.
                BeginInvoke(new Action(() =>
                {
                    if (MessageBox.Show(this, "The page stopped responding. Reload it?",
                            "AlvoMex", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        web.Reload();
                    }
                }));
                break;
        }
    }

    static void OpenExternal(string url)
    {
        // Only web addresses go to the browser; other schemes and local
        // paths would start whatever handler happens to be registered.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        try
        {
            // On .NET, UseShellExecute defaults to false, and a URL only opens in the default
            // browser through the shell.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
        }
        catch
        {
            // No registered handler for the URL: nothing useful to report.
        }
    }

    void BuildMenu()
    {
        var menu = new MenuStrip();

        var file = new ToolStripMenuItem("&File");
        file.DropDownItems.Add(new ToolStripMenuItem("&Reload", null,
            (_, _) => web.Reload()) { ShortcutKeys = Keys.F5 });
        // Before WebView2 has started, Source is null, so this falls back to the start address.
        file.DropDownItems.Add(new ToolStripMenuItem("Open in &browser", null,
            (_, _) => OpenExternal(web.Source?.ToString() ?? startUrl)));
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(new ToolStripMenuItem("E&xit", null, (_, _) => Close()));

        var view = new ToolStripMenuItem("&View");
        view.DropDownItems.Add(new ToolStripMenuItem("Zoom &in", null,
            (_, _) => Zoom(1.1)));
        view.DropDownItems.Add(new ToolStripMenuItem("Zoom &out", null,
            (_, _) => Zoom(1 / 1.1)));
        view.DropDownItems.Add(new ToolStripMenuItem("&Actual size", null,
            (_, _) => ResetZoom()));

        var help = new ToolStripMenuItem("&Help");
        help.DropDownItems.Add(new ToolStripMenuItem("&Check for updates", null,
            async (_, _) => await ManualUpdateCheckAsync()));
        help.DropDownItems.Add(new ToolStripMenuItem("&About AlvoMex", null,
            (_, _) => ShowAbout()));

        menu.Items.Add(file);
        menu.Items.Add(view);
        menu.Items.Add(help);
        MainMenuStrip = menu;
        Controls.Add(menu);
    }

    void Zoom(double factor)
    {
        if (web.CoreWebView2 is null) return;
        // From 1.0, the twelfth step in (about 3.14) clamps to 3.0 and the eighth step out (about
        // 0.47) to 0.5. After a clamp, in and out no longer retrace the same values.
        web.ZoomFactor = Math.Clamp(web.ZoomFactor * factor, 0.5, 3.0);
    }

    void ResetZoom()
    {
        if (web.CoreWebView2 is not null) web.ZoomFactor = 1.0;
    }

    void ShowAbout()
    {
        MessageBox.Show(this,
            "AlvoMex for Windows " + Program.Version +
            "\n\nThe market, portfolio and alerts from alvomex.example, in a window of their own." +
            "\nSame account, same plan as the Android app and the browser.",
            "About AlvoMex", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    void BuildUpdateBar()
    {
        updateBar.Dock = DockStyle.Top;
        updateBar.Height = 48;
        updateBar.BackColor = Color.FromArgb(18, 35, 62);
        // Hidden until RunUpdateCheckAsync or the Help menu finds a newer build.
        updateBar.Visible = false;

        updateText.Dock = DockStyle.Fill;
        updateText.ForeColor = Color.White;
        updateText.TextAlign = ContentAlignment.MiddleLeft;
        updateText.Padding = new Padding(12, 0, 0, 0);

        updateButton.Text = "Download";
        updateButton.AutoSize = true;
        updateButton.FlatStyle = FlatStyle.Flat;
        updateButton.FlatAppearance.BorderSize = 0;
        updateButton.BackColor = Color.FromArgb(0, 194, 224);
        updateButton.ForeColor = Color.FromArgb(10, 20, 35);
        updateButton.Margin = new Padding(6, 8, 6, 8);
        updateButton.Click += (_, _) =>
        {
            if (pendingRelease is not null) OpenExternal(pendingRelease.DownloadUrl);
        };

        var later = new Button { Text = "Later", AutoSize = true, FlatStyle = FlatStyle.Flat,
                                 BackColor = Color.Transparent, ForeColor = Color.White,
                                 Margin = new Padding(6, 8, 12, 8) };
        later.FlatAppearance.BorderColor = Color.FromArgb(90, 110, 140);
        later.Click += (_, _) => updateBar.Visible = false;

        // Right to left: the first control added, Later, sits at the far right, with Download to
        // its left.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            WrapContents = false,
        };
        buttons.Controls.Add(later);
        buttons.Controls.Add(updateButton);

        // The Fill label goes in first, so the right-docked buttons are laid out before it and the
        // text takes only the width they leave.
        updateBar.Controls.Add(updateText);
        updateBar.Controls.Add(buttons);
    }

    async System.Threading.Tasks.Task RunUpdateCheckAsync()
    {
        // This await resumes on the UI thread, even though LatestAsync uses ConfigureAwait(false)
        // inside, so the bar can be updated directly.
        var release = await UpdateCheck.LatestAsync();
        if (release is null) return;

        pendingRelease = release;
        updateText.Text = $"AlvoMex {release.Version} is available. You are running {Program.Version}.";
        updateBar.Visible = true;
    }

    async System.Threading.Tasks.Task ManualUpdateCheckAsync()
    {
        var release = await UpdateCheck.LatestAsync();
        // LatestAsync returns null for a failed check as well, so an offline check also reports
        // this build as current.
        if (release is null)
        {
            MessageBox.Show(this, "AlvoMex " + Program.Version + " is the current Windows build.",
                "AlvoMex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        pendingRelease = release;
        updateText.Text = $"AlvoMex {release.Version} is available. You are running {Program.Version}.";
        updateBar.Visible = true;
    }

    void ShowRuntimeMissing()
    {
        // WebView2 ships with Edge on any modern Windows; a machine without
        // it is the only way to land here, and it is a free Microsoft
        // download, so point at it rather than just failing.
        var answer = MessageBox.Show(this,
            "AlvoMex needs the Microsoft Edge WebView2 runtime to draw its window, " +
            "and this machine does not have it.\n\n" +
            "It is a free download from Microsoft, and most Windows 10 and 11 " +
            "machines already have it as part of Edge.\n\n" +
            "Open the download page now?",
            "AlvoMex", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

        if (answer == DialogResult.Yes)
            OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");

        // Without the runtime there is nothing to show, so the app exits whatever the answer.
        Close();
    }

    static Icon? TryLoadIcon()
    {
        try
        {
            // Use the exe's own icon; if it cannot be read, the window
            // simply keeps the default one.
            string? exe = Environment.ProcessPath;
            // A null icon leaves the form's default icon in place.
            return string.IsNullOrEmpty(exe) ? null : Icon.ExtractAssociatedIcon(exe);
        }
        catch
        {
            return null;
        }
    }
}
