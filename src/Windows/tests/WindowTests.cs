/*
 * Opens MainForm against a local Site on the test thread and drives it through its menus and its
 * WebView2 control, checking which addresses may load, the zoom limits, reloading, and the update
 * bar with its manual check.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace AlvoMex.Windows.Tests;

public class WindowTests
{
    static MainForm Open(Site site)
    {
        // This context makes awaits inside the form resume on the test thread, which Until keeps
        // pumping.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = new MainForm(site.Root + "/app/");
        form.Show();
        // Waiting for the first fetch of /app/ means the window has started loading before a test
        // acts on it.
        Assert.True(Site.Until(() => site.Count("/app/") > 0));
        return form;
    }

    static WebView2 Web(Form form) => form.Controls.OfType<WebView2>().Single();

    static void Click(Form form, string menu, string item) =>
        form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(m => m.Text == menu)
            .DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == item).PerformClick();

    [Theory]
    [InlineData("http://{0}/app/portfolio.html", true)]
    [InlineData("https://shop.alvomex.example/app/", true)]
    [InlineData("https://example.org/news", false)]
    [InlineData("ftp://{0}/app/", false)]
    public void Only_the_site_loads_in_the_window(string address, bool loads)
    {
        using var site = new Site(("/app/", 200, Site.Market));
        using var form = Open(site);
        var target = new Uri(string.Format(address, site.Authority));

        Web(form).Source = target;

        // A refused address leaves Source at the start page, because the navigation is cancelled
        // before Source changes.
        Assert.Equal(loads ? target : new Uri(site.Root + "/app/"), Web(form).Source);
    }

    [Theory]
    [InlineData("Zoom &in", 3.0)]
    [InlineData("Zoom &out", 0.5)]
    [InlineData("&Actual size", 1.0)]
    public void Zoom_stays_between_half_and_three_times(string item, double expected)
    {
        using var site = new Site(("/app/", 200, Site.Market));
        using var form = Open(site);
        // Three zoom-ins and then twenty clicks of the item pass any limit: zooming in ends at
        // 3.0, zooming out at 0.5, and actual size at 1.0.
        for (int i = 0; i < 3; i++) Click(form, "&View", "Zoom &in");

        for (int i = 0; i < 20; i++) Click(form, "&View", item);

        Assert.Equal(expected, Web(form).ZoomFactor, 6);
    }

    [Fact]
    public void Reload_fetches_the_page_again()
    {
        using var site = new Site(("/app/", 200, Site.Market));
        using var form = Open(site);

        Click(form, "&File", "&Reload");

        // Two fetches: the one that Open waited for and the reload.
        Assert.True(Site.Until(() => site.Count("/app/") == 2));
    }

    [Fact]
    public void Update_bar_offers_a_newer_build()
    {
        string newer = UpdateCheckTests.Newer;
        using var site = new Site(("/app/", 200, Site.Market),
            (Site.UpdatePath, 200, UpdateCheckTests.Payload.Replace("VERSION", newer)));
        using var form = Open(site);
        // The update bar is taken to be the only Panel on the form.
        var bar = form.Controls.OfType<Panel>().Single();

        Assert.True(Site.Until(() => bar.Visible));
        Assert.Equal($"AlvoMex {newer} is available. You are running {Program.Version}.",
            bar.Controls.OfType<Label>().Single().Text);

        bar.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Later").PerformClick();
        // Later hides the bar at once, so no pumping is needed before this check.
        Assert.False(bar.Visible);

        // The menu item runs the check again, and the newer release brings the bar back.
        Click(form, "&Help", "&Check for updates");
        Assert.True(Site.Until(() => bar.Visible));
    }
}
